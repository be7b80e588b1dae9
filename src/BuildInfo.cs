/*
 * Holds build-time constants: a release number and an RSA public key in the .NET XML RSAKeyValue
 * form (modulus and exponent).
 */
namespace SyraTix
{
    public static class BuildInfo
    {
        /// <summary>
        /// A long constant, so any code that reads it gets the value compiled in.
        /// </summary>
        public const long   Release   = 8L;
        /// <summary>
        /// The adjacent literals are joined at compile time into one XML string.
        /// </summary>
        public const string PublicKey =
            "<RSAKeyValue><Modulus>2c4aB9EbTxaOGUigDpux9wG7SEs/EI9UOw4Wwjs518" +
            "WTNMGHVgfLCBxaWXiofeLRmTHiWG6BwVa4YVlk8NGJJvYhoBFNjuxGvQbYrZqy+fB" +
            "EHU9SoVTaNwSeAkARjtBSVcrD7sagfEwsuyYvmXoatY5Fb5xS6awsTZi33EcciPPPM" +
            "oh3EPf3oP6dpAXhrXX+JUXOsA7g2wcCmuKeuCLUku+TKDPgtEc+5WqWdhcV+2Z5Fol" +
            "vUDXxdUidCIh2cyfVouERw/zS2L3MdHm5L65VkhdHfseEu3jJthaiJVvthOP7QqMDI" +
            "m2r0w17LBhj0iHAJximvzf6/hOx8tQs0IO3pbjnoIUMmWcy0PiLEyp0n8Z8n3LKS2h" +
            "YCmJYRHmmoCoFuM0Xpb+1obLg6dAOwoUG91TA2fr1Z6CVZp+BdJrYMmOKDYUcsy5Fn" +
            "rNgNRgluza9QWWER2yQbWAlv7oZaBK1ismETUffTQmsBWakaxf7aqcK3xQ/gVgIl6H" +
            "ONK540aF5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}

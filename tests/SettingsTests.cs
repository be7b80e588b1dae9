/*
 * Checks that settings written through Json.Write and Updater.AtomicText, then read back through
 * Json.Read and Settings.ForPublicServer, keep the client path, login host and port but lose
 * preserveConnection.
 */
using System;
using System.IO;
using Xunit;

namespace SyraTix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackForThePublicServer()
        {
            // A fresh GUID name keeps parallel runs off each other's file, and the finally block
            // deletes it.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Saved as the Settings dialog saves, loaded as the Launcher constructor loads.
                Updater.AtomicText(file, Json.Write(new Settings { client = "/games/Interlude", loginHost = "login.test", loginPort = 7777, preserveConnection = true }));
                var loaded = Settings.ForPublicServer(Json.Read<Settings>(File.ReadAllText(file)));
                Assert.Equal("/games/Interlude", loaded.client);
                Assert.Equal("login.test", loaded.loginHost);
                Assert.Equal(7777, loaded.loginPort);
                // It was saved as true, so ForPublicServer is expected to reset it.
                Assert.False(loaded.preserveConnection);
            }
            finally { File.Delete(file); }
        }
    }
}

/*
 * Holds client and login connection settings, with a helper that switches preserveConnection off.
 */
namespace SyraTix {


public class Settings {
  public bool? preserveConnection;

  public static Settings ForPublicServer(Settings value) {
    // Changes and returns the caller's own instance; null gets a new one with defaults.
    value = value ?? new Settings();
    value.preserveConnection = false;
    return value;
  }

  public string client = "";
  public string loginHost = "";
  public int loginPort = 2106;

}


}  // namespace SyraTix

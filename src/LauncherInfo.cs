/*
 * Plain data holders for launcher status: an online flag, a check time and news entries.
 */
namespace SyraTix {

public class LauncherNews {
  public string title;
  public string description;
}

public class LauncherInfo {
  public bool game_online;
  public long checked_at;
  public LauncherNews[] news;
}

}  // namespace SyraTix

using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Shiny;
using Shiny.BluetoothLE;
using System.Timers;

namespace ixlaZo.Helpers
{
  /// <summary>
  /// This is the Settings static class that can be used in your Core solution or in any
  /// of your client applications. All settings are laid out the same exact way with getters
  /// and setters. 
  /// </summary>
  public static class Settings
  {
    private const string ResearchModeKey = "researchmode_key";

    private static readonly bool ResearchModeDefault = false;
    private static ISettings AppSettings
    {
      get
      {
        return CrossSettings.Current;
      }
    }
    #region Setting Constants
    public static bool IsResearchModeOn
    {
      get
      {
        return AppSettings.GetValueOrDefault(ResearchModeKey, ResearchModeDefault);
      }
      set
      {
        AppSettings.AddOrUpdateValue(ResearchModeKey, value);
      }
    }
    #endregion
  }
}

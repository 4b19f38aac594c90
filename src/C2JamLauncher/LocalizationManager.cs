/*
 * Holds the launcher's display texts in a key-to-text dictionary that Initialize fills and
 * GetString reads. Until Initialize runs the dictionary is empty, so GetString hands back every
 * key unchanged. Calling Initialize again just overwrites the same entries through the indexer, so
 * repeated calls do not throw.
 */
using System.Collections.Generic;

namespace C2JamLauncher;

public static class LocalizationManager
{
    private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

    public static void Initialize()
    {
        Strings["SettingsBtn"] = "Settings";
        Strings["SyncSongsBtn"] = "Sync songs";
        Strings["WebEngineFailed"] = "Announcements unavailable";
        Strings["WebEngineFailedDesc"] = "The web engine (WebView2) could not be started. You can open the announcements in your browser.";
        Strings["OpenAnnouncements"] = "Open announcements";
        Strings["Initializing"] = "Initializing...";
        Strings["UpdateNowBtn"] = "Update now";
        Strings["StartGameBtn"] = "Start game";
        Strings["ConnectingToPatchServer"] = "Connecting to patch server...";
        Strings["LauncherUpdateAvailable"] = "A new launcher version is available.";
        Strings["UpdatesAvailable"] = "Updates are available.";
        Strings["PatchProcessComplete"] = "The game is up to date.";
        Strings["FailedToConnect"] = "Failed to connect to the patch server.";
        Strings["Downloading"] = "Downloading {0} ({1})...";
        Strings["UnpackingResources"] = "Unpacking resources...";
        Strings["GameNotFound"] = "C2Jam.exe was not found in the launcher folder.";
        Strings["FetchingConfig"] = "Fetching configuration...";
        Strings["LaunchingGame"] = "Launching game...";
        Strings["SyncWarningDesc"] = "Song sync checks every song in the Music folder against the server and downloads those that differ. This may take a while. Continue?";
        Strings["WarningTitle"] = "Warning";
        Strings["InitializingSync"] = "Initializing song sync...";
        Strings["SyncFailed"] = "Song sync failed.";
        Strings["LauncherUpdateFailed"] = "Launcher update failed.";
    }

    /// <summary>
    /// A missing key comes back as the key itself. With arguments the text goes through
    /// string.Format, e.g. Downloading with 00001.pac and 1.5 MB/s gives "Downloading 00001.pac
    /// (1.5 MB/s)..."; without arguments a placeholder like {0} stays literal, and fewer arguments
    /// than placeholders make string.Format throw FormatException.
    /// </summary>
    public static string GetString(string key, params object[] args)
    {
        if (!Strings.TryGetValue(key, out var text)) return key;
        return args.Length > 0 ? string.Format(text, args) : text;
    }
}

/*
 * Runs a launcher window. On load it tries to host an announcements web view. It then downloads a
 * remote key=value config, builds the game's command-line arguments and resource URLs from it, and
 * compares a launcher hash and patch numbers. That decides whether the single action button offers
 * a launcher self-update, a patch run or game start. Patches are numbered archives fetched in
 * order, written to the temp folder and unpacked by PacExtractor into the working directory, with
 * the stored patch number advanced after each one. The shared flags _isUpdating and _canStartGame
 * gate the buttons across the update, sync and launch paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Net.Http;
using System.Net;
using Microsoft.Web.WebView2.Core;

namespace C2JamLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root for every remote path; config values only choose the suffix appended to it, and
        /// LogToConsole replaces it with a placeholder before logging.
        /// </summary>
        private const string BasePatcherUrl = "http://patch.example:15000/launcherweb/";
        private const string ConfigUrl = BasePatcherUrl + "config.txt";

        /// <summary>
        /// One static client shared by every download in the window and passed into the download
        /// helper; the 30 second timeout applies to each request it sends.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// The patch run walks sequence numbers from _localPatchNumber + 1 up to
        /// _remoteMaxPatchNumber, the highest sequence seen in the remote patch list.
        /// </summary>
        private int _localPatchNumber = 0;
        private int _remoteMaxPatchNumber = 0;
        /// <summary>
        /// True while a patch run or song sync is in progress; it blocks closing the window and
        /// starting a second sync.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Decides whether ActionBtn is re-enabled once a patch run or sync finishes.
        /// </summary>
        private bool _canStartGame = false;
        /// <summary>
        /// When set, a click in the UpdateNow state replaces the launcher instead of applying game
        /// patches.
        /// </summary>
        private bool _isSelfUpdateAvailable = false;
        /// <summary>
        /// Kept so the fallback button can open the announcements page externally when the web view
        /// is unavailable; it stays null until config parsing sets it.
        /// </summary>
        private Uri? _currentNewsUrl = null;
        private ActionState _currentActionState = ActionState.StartGame;

        /// <summary>
        /// Defaults used when the config download or parsing throws before CheckForUpdatesAsync
        /// overwrites them.
        /// </summary>
        private string _patchesUrl = BasePatcherUrl + "patches.txt";
        private string _updateArchiveBaseUrl = BasePatcherUrl + "update/";
        private string _syncDataUrl = BasePatcherUrl + "syncdata.txt";
        private string _syncDataFolderUrl = BasePatcherUrl + "syncdata/";
        /// <summary>
        /// Stays empty if config parsing fails, in which case the game is started with no
        /// arguments.
        /// </summary>
        private string _launchStrValue = "";
        /// <summary>
        /// Maps patch sequence number to archive file name; sequence numbers absent from the list
        /// are skipped during the patch run.
        /// </summary>
        private Dictionary<int, string> _remotePatches = new Dictionary<int, string>();
        
        /// <summary>
        /// Token handed to archive extraction and song sync.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();

        public MainWindow()
        {
            // Localization must be ready before ApplyLocalization reads strings, and
            // SetActionState must run after InitializeComponent because it sets ActionBtn.
            LocalizationManager.Initialize();
            InitializeComponent();
            ApplyLocalization();
            SetActionState(ActionState.StartGame);
            Loaded += MainWindow_Loaded;
            
            Logger.Log("Launcher started.");
        }

        private void ApplyLocalization()
        {
            SettingsBtn.Content = LocalizationManager.GetString("SettingsBtn");
            SyncBtn.Content = LocalizationManager.GetString("SyncSongsBtn");
            
            // The fallback controls are checked for null before their texts are set.
            if (FallbackTitleLabel != null)
                FallbackTitleLabel.Text = LocalizationManager.GetString("WebEngineFailed");
            if (FallbackDescLabel != null)
                FallbackDescLabel.Text = LocalizationManager.GetString("WebEngineFailedDesc");
            if (OpenFallbackNewsBtn != null)
                OpenFallbackNewsBtn.Content = LocalizationManager.GetString("OpenAnnouncements");
                
            // Seeds the progress bar at 0 with the initializing text until the update check
            // replaces it.
            UpdateProgress(0, LocalizationManager.GetString("Initializing"));
        }

        private void SetActionState(ActionState state)
        {
            _currentActionState = state;
            if (state == ActionState.UpdateNow)
            {
                ActionBtn.Content = LocalizationManager.GetString("UpdateNowBtn");
                // FindResource throws if the style key is missing from the window's resources.
                ActionBtn.Style = (Style)FindResource("CyberButtonRed");
            }
            else
            {
                ActionBtn.Content = LocalizationManager.GetString("StartGameBtn");
                ActionBtn.Style = (Style)FindResource("CyberButton");
            }
        }

        /// <summary>
        /// WebView2 startup failure is caught and the native panel is shown instead. The update
        /// check runs either way, which is why it later tests the browser's visibility before
        /// loading the news page.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await AnnouncementsBrowser.EnsureCoreWebView2Async();
                // Routes links that would open a new window through
                // CoreWebView2_NewWindowRequested.
                AnnouncementsBrowser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            }
            catch (Exception ex)
            {
                LogToConsole($"[WARN] WebView2 init failed (Linux/Proton?): {ex.Message}. Using native WPF UI fallback.");
                AnnouncementsBrowser.Visibility = Visibility.Hidden;
                FallbackNativePanel.Visibility = Visibility.Visible;
            }
            
            await CheckForUpdatesAsync();
        }

        private void OpenFallbackNewsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until CheckForUpdatesAsync has parsed a news URL.
            if (_currentNewsUrl != null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(_currentNewsUrl.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LogToConsole($"[WARN] Could not open external link: {ex.Message}");
                }
            }
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 opening its own popup. Only absolute http
            // or https links go on to the default browser; a mailto: or relative link is dropped
            // without logging.
            e.Handled = true;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? link) || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return;
            try
            {
                Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogToConsole($"[WARN] Could not open external link: {ex.Message}");
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is valid only while the left button is held, so other buttons are filtered
            // out.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing is ignored mid-update so a patch or sync is not cut off halfway through
            // writing files.
            if (_isUpdating) return;
            Application.Current.Shutdown();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Relative path, so it resolves against the process working directory.
                if (File.Exists("./c2settings.exe"))
                {
                    Process.Start("./c2settings.exe");
                }
                else
                {
                    ShowCyberpunkWarning("Settings module (c2settings.exe) not found.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Settings open failed", ex);
                ShowCyberpunkWarning("Failed to open settings.");
            }
        }

        private void ShowCyberpunkWarning(string message)
        {
            System.Windows.MessageBox.Show(message, "SYSTEM WARNING", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        private void LogToConsole(string text)
        {
            string serverMasked = text.Replace(BasePatcherUrl, "[REMOTE_SERVER]/");
            string launchStrMasked = Regex.Replace(serverMasked, @"launchstr=.*", "launchstr=[REDACTED]");
            string argsMasked = Regex.Replace(launchStrMasked, @"with args: .*", "with args: [REDACTED]");
            Logger.Log(argsMasked);
        }

        private void UpdateProgress(double percentage, string text)
        {
            // Invoke marshals onto the UI thread, because progress callbacks from the sync may
            // arrive on another thread; when already on the UI thread the lambda runs inline.
            Dispatcher.Invoke(() =>
            {
                CyberProgress.Value = percentage;
                ProgressText.Text = text;
            });
        }

        public static string StripComments(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            // Block comments are removed lazily across lines first.
            string noBlock = Regex.Replace(input, @"/\*.*?\*/", "", RegexOptions.Singleline);
            return Regex.Replace(noBlock, @"(?<!:)//.*$", "", RegexOptions.Multiline);
        }

        private string ResolveDnsToIp(string hostNameOrAddress)
        {
            // A blank host falls back to loopback; an IP literal is returned normalized; a
            // hostname yields the first address DNS returns. On lookup failure or an empty address
            // list, the input string itself is returned unchanged.
            if (string.IsNullOrWhiteSpace(hostNameOrAddress)) return "127.0.0.1";
            try
            {
                if (System.Net.IPAddress.TryParse(hostNameOrAddress, out var ip))
                    return ip.ToString();

                // Resolve hostname via DNS/hosts mapping
                var entry = System.Net.Dns.GetHostEntry(hostNameOrAddress);
                if (entry.AddressList.Length > 0)
                    return entry.AddressList[0].ToString();
            }
            catch (Exception ex)
            {
                LogToConsole($"[WARN] DNS resolution failed for {hostNameOrAddress}: {ex.Message}");
            }
            return hostNameOrAddress;
        }

        private string? ExtractConfigValue(string configText, string key)
        {
            // regex for key = value (handles tabs/spaces in config files)
            var match = Regex.Match(configText, @"^" + Regex.Escape(key) + @"\s*=\s*(.*?)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // With CRLF files the captured value ends in a carriage return, because $ matches
                // before the newline; Trim removes it.
                string val = match.Groups[1].Value.Trim();
                // unquote quotes
                if ((val.StartsWith("'") && val.EndsWith("'")) || (val.StartsWith("\"") && val.EndsWith("\"")))
                {
                    // Strips one pair of matching outer quotes, for example 'update/' becomes
                    // update/; mismatched quotes are left in place.
                    val = val.Substring(1, val.Length - 2);
                }
                return val;
            }
            return null;
        }

        /// <summary>
        /// Works in two phases. The first reads the config and checks the launcher hash; if it
        /// throws, the error is logged and the patch phase still runs with the default URLs.
        /// Detecting a launcher update returns early and skips the patch list entirely.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            LogToConsole("Initializing network link to update server...");
            UpdateProgress(10.0, LocalizationManager.GetString("ConnectingToPatchServer"));
            
            // Query config.txt dynamically for server settings
            try
            {
                byte[] configBytes = await CryptoUpdateManager.DownloadWithRetryAsync(_httpClient, ConfigUrl);
                // The config is decoded as UTF-8, and comments are removed before any key is
                // looked up.
                string configText = Encoding.UTF8.GetString(configBytes);
                configText = StripComments(configText);

                // The web server address and port are used only inside the launch string, not for
                // the download URLs.
                string serverIp = ExtractConfigValue(configText, "websvrIPDNS") ?? "127.0.0.1";
                string serverPort = ExtractConfigValue(configText, "websvrport") ?? "15000";

                string gameIpRaw = ExtractConfigValue(configText, "gameIPDNS") ?? "127.0.0.1";
                // Resolved once here, so every address slot in the launch string carries the same
                // resolved value.
                string gameIp = ResolveDnsToIp(gameIpRaw);
                
                // Each of the eight ports falls back to 15010 on its own when its key is absent.
                string gamePort1 = ExtractConfigValue(configText, "gameport1") ?? "15010";
                string gamePort2 = ExtractConfigValue(configText, "gameport2") ?? "15010";
                string gamePort3 = ExtractConfigValue(configText, "gameport3") ?? "15010";
                string gamePort4 = ExtractConfigValue(configText, "gameport4") ?? "15010";
                string gamePort5 = ExtractConfigValue(configText, "gameport5") ?? "15010";
                string gamePort6 = ExtractConfigValue(configText, "gameport6") ?? "15010";
                string gamePort7 = ExtractConfigValue(configText, "gameport7") ?? "15010";
                string gamePort8 = ExtractConfigValue(configText, "gameport8") ?? "15010";

                _launchStrValue = $"1 {gameIp} o2jam/patch {serverIp}:{serverPort} 1 1 1 1 1 1 1 1 {gameIp} {gamePort1} {gameIp} {gamePort2} {gameIp} {gamePort3} {gameIp} {gamePort4} {gameIp} {gamePort5} {gameIp} {gamePort6} {gameIp} {gamePort7} {gameIp} {gamePort8}";

                string patchesFile = ExtractConfigValue(configText, "patchlistfile") ?? "patches.txt";
                _patchesUrl = BasePatcherUrl + patchesFile;

                string patchesFolder = ExtractConfigValue(configText, "patchesfolder") ?? "update/";
                // A trailing slash is added so that later file names concatenate correctly, for
                // example "update" becomes BasePatcherUrl + "update/".
                if (!patchesFolder.EndsWith("/")) patchesFolder += "/";
                _updateArchiveBaseUrl = BasePatcherUrl + patchesFolder;

                string syncFile = ExtractConfigValue(configText, "syncdatafile") ?? "syncdata.txt";
                _syncDataUrl = BasePatcherUrl + syncFile;

                string syncFolder = ExtractConfigValue(configText, "syncdatafolder") ?? "syncdata/";
                if (!syncFolder.EndsWith("/")) syncFolder += "/";
                _syncDataFolderUrl = BasePatcherUrl + syncFolder;

                // Parse and load news
                string newsPath = ExtractConfigValue(configText, "newsURL") ?? "announcements.html";
                // Absolute http(s) news URLs are used as given. A relative path loses one leading
                // slash and is appended to the root, so "/news.html" becomes BasePatcherUrl +
                // "news.html". A malformed result makes new Uri throw into the catch below.
                if (!newsPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !newsPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    if (newsPath.StartsWith("/")) newsPath = newsPath.Substring(1);
                    newsPath = BasePatcherUrl + newsPath;
                }
                _currentNewsUrl = new Uri(newsPath);
                // The page is loaded only if WebView2 initialized; otherwise the fallback button
                // uses _currentNewsUrl.
                if (AnnouncementsBrowser.Visibility == Visibility.Visible)
                    AnnouncementsBrowser.Source = _currentNewsUrl;

                // Launcher Self-Update check
                string? remoteLauncherHash = ExtractConfigValue(configText, "clienthash");
                // A missing or empty clienthash skips the check. Otherwise the running
                // executable's SHA-256 is compared with it, and any mismatch offers a self-update.
                if (!string.IsNullOrEmpty(remoteLauncherHash))
                {
                    string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    if (!string.IsNullOrEmpty(exePath) && !CryptoUpdateManager.VerifyFileSha256(exePath, remoteLauncherHash))
                    {
                        LogToConsole("New launcher version detected. Ready for self-update.");
                        _isSelfUpdateAvailable = true;
                        _canStartGame = false;
                        UpdateProgress(100.0, LocalizationManager.GetString("LauncherUpdateAvailable"));
                        SetActionState(ActionState.UpdateNow);
                        ActionBtn.IsEnabled = true;
                        // Returning here leaves _remotePatches empty, which is consistent because
                        // the button will run PerformSelfUpdateAsync instead.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogToConsole($"[WARN] Could not check self-update status: {ex.Message}");
            }

            // The local patch number is read only after the config phase.
            _localPatchNumber = CryptoUpdateManager.GetLocalPatchNumber();
            LogToConsole($"Local patch version: {_localPatchNumber}");

            try
            {
                byte[] remotePatchesBytes = await CryptoUpdateManager.DownloadWithRetryAsync(_httpClient, _patchesUrl);
                string text = Encoding.UTF8.GetString(remotePatchesBytes);
                string strippedText = StripComments(text);
                string[] lines = strippedText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                
                _remotePatches.Clear();
                foreach (var line in lines)
                {
                    var parts = line.Split('\t');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int seq))
                    {
                        _remotePatches[seq] = parts[1];
                        if (seq > _remoteMaxPatchNumber)
                            _remoteMaxPatchNumber = seq;
                    }
                }

                LogToConsole($"Remote patch version: {_remoteMaxPatchNumber}");

                // An update is offered only when the remote maximum is strictly greater than the
                // local number; equal or lower means the game can start.
                if (_remoteMaxPatchNumber > _localPatchNumber)
                {
                    _canStartGame = false;
                    UpdateProgress(100.0, LocalizationManager.GetString("UpdatesAvailable"));
                    SetActionState(ActionState.UpdateNow);
                    ActionBtn.IsEnabled = true;
                }
                else
                {
                    _canStartGame = true;
                    UpdateProgress(100.0, LocalizationManager.GetString("PatchProcessComplete"));
                    SetActionState(ActionState.StartGame);
                    ActionBtn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                LogToConsole($"[ERROR] Failed to fetch update list: {ex.Message}");
                UpdateProgress(100.0, LocalizationManager.GetString("FailedToConnect"));
                _canStartGame = false;
                // The button reads Start Game but stays disabled, because there is no known patch
                // state to start from.
                SetActionState(ActionState.StartGame);
                ActionBtn.IsEnabled = false;
            }
        }
        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Routes by the current button mode, and within UpdateNow by whether the launcher
            // itself needs replacing.
            if (_currentActionState == ActionState.UpdateNow)
            {
                if (_isSelfUpdateAvailable)
                {
                    await PerformSelfUpdateAsync();
                }
                else
                {
                    await RunUpdateSequenceAsync();
                }
            }
            else
            {
                await StartGameAsync();
            }
        }

        private async Task RunUpdateSequenceAsync()
        {
            _isUpdating = true;
            ActionBtn.IsEnabled = false;
            SyncBtn.IsEnabled = false;

            try
            {
                // Gaps in the list are skipped by the continue below. With local 2 and remote
                // entries {3, 5}, patch 3 is applied, 4 is skipped and 5 is applied, leaving the
                // local number at 5.
                int startSeq = _localPatchNumber + 1;
                for (int seq = startSeq; seq <= _remoteMaxPatchNumber; seq++)
                {
                    if (!_remotePatches.TryGetValue(seq, out string? pacFilename) || pacFilename == null) continue;

                    string fileUrl = _updateArchiveBaseUrl + pacFilename;
                    LogToConsole($"Downloading patch {seq}: {pacFilename}...");

                    // Progress<T> built here on the UI thread posts its callbacks back to that
                    // thread.
                    var progressHandler = new Progress<(double pct, double bps)>(pctData =>
                    {
                        UpdateProgress(pctData.pct, LocalizationManager.GetString("Downloading", pacFilename.ToLowerInvariant(), FormatSpeed(pctData.bps)));
                    });

                    byte[] pacBytes = await CryptoUpdateManager.DownloadWithRetryAsync(_httpClient, fileUrl, progressHandler);
                    
                    // Write to temporary folder
                    string tempPac = Path.Combine(Path.GetTempPath(), Path.GetFileName(pacFilename));
                    await File.WriteAllBytesAsync(tempPac, pacBytes);

                    UpdateProgress(100.0, LocalizationManager.GetString("UnpackingResources"));
                    LogToConsole($"Extracting {pacFilename}...");
                    
                    // Extracts into the working directory, overwriting existing game files.
                    await PacExtractor.ExtractPacAsync(tempPac, "./", cancellationToken: _cts.Token);
                    File.Delete(tempPac);

                    // The number is persisted after each successful extraction. If a later patch
                    // fails, the next launch resumes from that patch instead of repeating earlier
                    // ones.
                    CryptoUpdateManager.SetLocalPatchNumber(seq);
                    _localPatchNumber = seq;
                    LogToConsole($"Applied patch {seq}.");
                }

                LogToConsole("Update complete.");
                _canStartGame = true;
                UpdateProgress(100.0, LocalizationManager.GetString("PatchProcessComplete"));
                SetActionState(ActionState.StartGame);
            }
            catch (Exception ex)
            {
                LogToConsole($"Update failed: {ex.Message}");
                // The state is left at UpdateNow, but clearing _canStartGame makes the finally
                // block disable ActionBtn.
                _canStartGame = false;
                UpdateProgress(0.0, "Update failed");
            }

            finally
            {
                _isUpdating = false;
                // Re-enabled only after a completed run; SyncBtn is re-enabled in every case.
                ActionBtn.IsEnabled = _canStartGame;
                SyncBtn.IsEnabled = true;
            }
        }

        private async Task StartGameAsync()
        {
            // Yielding lets the click handler return before the launch work continues on the
            // dispatcher.
            await Task.Yield();

            try
            {
                if (!File.Exists("./C2Jam.exe"))
                {
                    ShowCyberpunkWarning(LocalizationManager.GetString("GameNotFound"));
                    return;
                }

                ActionBtn.IsEnabled = false;
                UpdateProgress(0.0, LocalizationManager.GetString("FetchingConfig"));
                
                UpdateProgress(100.0, LocalizationManager.GetString("LaunchingGame"));
                
                LogToConsole($"Launching game with args: {_launchStrValue}");
                // The game path is relative to the working directory. The launcher shuts down
                // right after starting it, so any failure to start is reported before exit through
                // the catch.
                Process.Start(new ProcessStartInfo("./C2Jam.exe", _launchStrValue));
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ShowCyberpunkWarning($"Failed to start game: {ex.Message}");
                ActionBtn.IsEnabled = true;
            }
        }

        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to run during a patch run or another sync, and the user must confirm with OK
            // before anything changes.
            if (_isUpdating) return;

            var warnResult = System.Windows.MessageBox.Show(
                LocalizationManager.GetString("SyncWarningDesc"),
                LocalizationManager.GetString("WarningTitle"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);
            
            if (warnResult != System.Windows.MessageBoxResult.OK) return;

            _isUpdating = true;
            ActionBtn.IsEnabled = false;
            SyncBtn.IsEnabled = false;

            try
            {
                // Rewrites sync messages for display. For "Downloading song.ojn 3/10" at 2048 B/s,
                // it shows the localized downloading text with song.ojn and "2.0 KB/s", followed
                // by " 3/10". A Downloading message with zero speed falls through to the generic
                // sync text.
                Action<string, double, double> progressCallback = (msg, pct, bps) =>
                {
                    LogToConsole(msg);
                    if (msg.StartsWith("Downloading") && bps > 0)
                    {
                        var splitMsg = msg.Split(' ');
                        if (splitMsg.Length >= 3)
                        {
                            string fileName = splitMsg[1];
                            string localizedPrefix = LocalizationManager.GetString("Downloading", fileName, FormatSpeed(bps));
                            UpdateProgress(pct, localizedPrefix + " " + string.Join(" ", splitMsg.Skip(2)));
                            return;
                        }
                        else
                        {
                            UpdateProgress(pct, LocalizationManager.GetString("Downloading", msg, FormatSpeed(bps)));
                            return;
                        }
                    }
                    else if (msg.StartsWith("Extracting"))
                    {
                        UpdateProgress(pct, LocalizationManager.GetString("UnpackingResources"));
                        return;
                    }
                    
                    UpdateProgress(pct, LocalizationManager.GetString("InitializingSync"));
                };

                await SyncManager.SyncSongsAsync(_httpClient, _syncDataUrl, _syncDataFolderUrl, progressCallback, _cts.Token);
                
                // Restores the status text that matches the patch state found earlier.
                if (_canStartGame)
                {
                    UpdateProgress(100.0, LocalizationManager.GetString("PatchProcessComplete"));
                }
                else
                {
                    UpdateProgress(100.0, LocalizationManager.GetString("UpdatesAvailable"));
                }
            }
            catch (Exception ex)
            {
                LogToConsole($"[ERROR] Sync failed: {ex.Message}");
                UpdateProgress(100.0, LocalizationManager.GetString("SyncFailed"));
            }
            finally
            {
                _isUpdating = false;
                // Unlike the patch run, ActionBtn also comes back when an update or self-update is
                // still pending.
                ActionBtn.IsEnabled = _canStartGame || _currentActionState == ActionState.UpdateNow;
                SyncBtn.IsEnabled = true;
            }
        }

        private string FormatSpeed(double bytesPerSec)
        {
            // The thresholds are strict, so exactly 1024 prints "1024 B/s", while 1,572,864 prints
            // "1.5 MB/s".
            if (bytesPerSec > 1024 * 1024) return $"{bytesPerSec / (1024 * 1024):F1} MB/s";
            if (bytesPerSec > 1024) return $"{bytesPerSec / 1024:F1} KB/s";
            return $"{bytesPerSec:F0} B/s";
        }

        /// <summary>
        /// Downloads launcher.pac, extracts it into a temp subfolder, and writes and starts a batch
        /// script that swaps the files once this process has exited. The launcher then shuts itself
        /// down.
        /// </summary>
        private async Task PerformSelfUpdateAsync()
        {
            UpdateProgress(0.0, "Downloading launcher update...");
            ActionBtn.IsEnabled = false;
            SyncBtn.IsEnabled = false;

            try
            {
                string pacUrl = _updateArchiveBaseUrl + "launcher.pac";
                var progressHandler = new Progress<(double pct, double bps)>(pctData =>
                {
                    UpdateProgress(pctData.pct, "Downloading launcher update (" + FormatSpeed(pctData.bps) + ")...");
                });

                byte[] pacBytes = await CryptoUpdateManager.DownloadWithRetryAsync(_httpClient, pacUrl, progressHandler);
                // A fixed subfolder under the temp path; CreateDirectory keeps any files already
                // in it.
                string tempDir = Path.Combine(Path.GetTempPath(), "C2JamUpdate");
                Directory.CreateDirectory(tempDir);
                string tempPac = Path.Combine(tempDir, "launcher.pac");
                await File.WriteAllBytesAsync(tempPac, pacBytes);

                UpdateProgress(100.0, "Extracting launcher update...");
                await PacExtractor.ExtractPacAsync(tempPac, tempDir, cancellationToken: _cts.Token);

                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string batPath = Path.Combine(Path.GetTempPath(), "c2jam_update.bat");

                // The script waits 2 seconds, then retries deleting the executable every second
                // until it is gone, since the file stays locked while the launcher runs. It then
                // copies every extracted file recursively over the app folder, restarts the
                // executable, removes the temp folder and deletes itself through %~f0.
                string batScript = "@echo off\r\n" +
                    "echo Updating C2Jam Launcher...\r\n" +
                    "timeout /t 2 /nobreak >nul\r\n" +
                    ":RetryDelete\r\n" +
                    $"del /q \"{exePath}\"\r\n" +
                    $"if exist \"{exePath}\" (\r\n" +
                    "    timeout /t 1 /nobreak >nul\r\n" +
                    "    goto RetryDelete\r\n" +
                    ")\r\n" +
                    $"xcopy /y /q /s \"{tempDir}\\*\" \"{appDir}\"\r\n" +
                    $"start \"\" \"{exePath}\"\r\n" +
                    $"rmdir /s /q \"{tempDir}\"\r\n" +
                    "del \"%~f0\"\r\n";
                await File.WriteAllTextAsync(batPath, batScript);

                // Starts the script in a hidden window, so the swap happens without a visible
                // console.
                var psi = new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);

                // The script's delete loop can only finish once this process has exited.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // On failure both buttons come back and the UpdateNow state is kept, so the user
                // can retry.
                LogToConsole("Self-update failed: " + ex.Message);
                UpdateProgress(0.0, LocalizationManager.GetString("LauncherUpdateFailed"));
                ActionBtn.IsEnabled = true;
                SyncBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// The two modes of ActionBtn: launching the game, or running the pending update.
        /// </summary>
        private enum ActionState { StartGame, UpdateNow }
    }

    /// <summary>
    /// Reads a container laid out as an 8-byte magic, a version that must be 1, and an entry count.
    /// Each entry is a 16-bit name length, a UTF-8 relative name, uncompressed and compressed sizes
    /// as 64-bit values, a 32-bit checksum and raw deflate data. BinaryReader reads all numbers
    /// little-endian.
    /// </summary>
    public static class PacExtractor
    {
        private static readonly byte[] MagicHeader = Encoding.ASCII.GetBytes("C2PACv1\0");

        public static async Task ExtractPacAsync(string pacFilePath, string destinationFolder, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        {
            using var fs = new FileStream(pacFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            // leaveOpen keeps the reader from disposing fs, which its own using statement closes.
            using var reader = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

            // ReadBytes returns fewer bytes at end of stream, so a file shorter than the magic
            // also fails the comparison.
            byte[] magic = reader.ReadBytes(MagicHeader.Length);
            if (!magic.AsSpan().SequenceEqual(MagicHeader))
                throw new InvalidDataException("Invalid .pac magic header.");

            uint version = reader.ReadUInt32();
            if (version != 1)
                throw new NotSupportedException($"Unsupported .pac version {version}.");

            uint fileCount = reader.ReadUInt32();
            Directory.CreateDirectory(destinationFolder);
            // The root is normalized to end in exactly one separator, so a destination C:\app
            // cannot prefix-match a sibling such as C:\application.
            string destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationFolder)) + Path.DirectorySeparatorChar;

            for (uint i = 0; i < fileCount; i++)
            {
                // Cancellation is checked before each entry, never partway through writing one.
                cancellationToken.ThrowIfCancellationRequested();

                ushort nameLen = reader.ReadUInt16();
                byte[] nameBytes = reader.ReadBytes(nameLen);
                string relName = Encoding.UTF8.GetString(nameBytes);

                ulong uncompressedSize = reader.ReadUInt64();
                ulong compressedSize = reader.ReadUInt64();
                uint checksum = reader.ReadUInt32();

                // Resolving the combined path collapses "..", so an entry "../x.dll" under C:\app\
                // becomes C:\x.dll and is rejected before anything is written.
                string outPath = Path.GetFullPath(Path.Combine(destinationFolder, relName));
                if (!outPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Entry {relName} lies outside the destination folder.");
                string? outDir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);

                // Read compressed bytes into a memory stream
                byte[] compressedBytes = reader.ReadBytes((int)compressedSize);
                using var compressedStream = new MemoryStream(compressedBytes);
                
                using var deflateStream = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionMode.Decompress);
                // FileMode.Create overwrites an existing file of the same name.
                using var outStream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
                // The using declarations end with each loop pass, so every output file is closed
                // before the next entry starts.
                await deflateStream.CopyToAsync(outStream, cancellationToken);

                // Reported after each entry, so 4 entries give 25, 50, 75 and 100; a count of zero
                // reports nothing.
                progress?.Report((double)(i + 1) / fileCount * 100.0);
            }
        }
    }
}

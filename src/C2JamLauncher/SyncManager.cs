/*
 * Brings a local music folder in line with a remote manifest whose lines hold a tab-separated
 * filename and expected SHA-256. Entries whose local file already matches are skipped. Otherwise a
 * .pac archive named after the file is downloaded, written into the folder, extracted there and
 * deleted, and the file is hashed again, with a mismatch aborting the sync. Progress reaches the
 * caller as a message, an overall percent and a download rate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace C2JamLauncher;

public static class SyncManager
{
    /// <summary>
    /// Relative, so it resolves against the process's current directory, both here and in the
    /// containment check.
    /// </summary>
    private const string MusicFolder = "./Music/";

    public static async Task SyncSongsAsync(HttpClient client, string syncDataUrl, string syncFolderUrl, Action<string, double, double> progressCallback, CancellationToken token)
    {
        Directory.CreateDirectory(MusicFolder);
        
        progressCallback("Fetching sync data...", 0, 0);
        var syncDataBytes = await CryptoUpdateManager.DownloadWithRetryAsync(client, syncDataUrl, null);
        var syncDataString = Encoding.UTF8.GetString(syncDataBytes);

        // Strip BOM and zero-width spaces
        syncDataString = syncDataString.Trim('\uFEFF', '\u200B');
        syncDataString = MainWindow.StripComments(syncDataString);

        var lines = syncDataString.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Malformed and skipped lines still count toward the total, so percentages are spread over
        // every non-empty line.
        int totalFiles = lines.Length;

        for (int i = 0; i < lines.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            
            var parts = lines[i].Split('\t');
            if (parts.Length < 2) continue;

            var filename = parts[0];
            var expectedSha256 = parts[1];
            var localFilePath = Path.Combine(MusicFolder, filename);

            // The .pac path is checked too because the downloaded archive is written at that
            // location before extraction.
            if (!IsInsideMusicFolder(localFilePath) || !IsInsideMusicFolder(localFilePath + ".pac"))
            {
                Logger.Log($"[SYNC] Skipping entry with path outside the music folder: {filename}");
                continue;
            }

            progressCallback($"Verifying {filename} ({i + 1}/{totalFiles})...", (double)i / totalFiles * 100, 0);

            if (CryptoUpdateManager.VerifyFileSha256(localFilePath, expectedSha256))
            {
                Logger.Log($"[SYNC] {filename} is up to date.");
                continue;
            }

            Logger.Log($"[SYNC] Mismatch or missing: {filename}. Downloading...");

            var pacFilename = filename + ".pac";
            var downloadUrl = syncFolderUrl + pacFilename;

            var progress = new Progress<(double percent, double bytesPerSecond)>(p =>
            {
                // Each entry owns an equal slice of the overall bar; with i=2 of 4 files and the
                // download at 50 percent, this gives 50 + 12.5 = 62.5.
                var overallPercent = (double)i / totalFiles * 100 + (p.percent / totalFiles);
                progressCallback($"Downloading {pacFilename} {i + 1} out of {totalFiles}", overallPercent, p.bytesPerSecond);
            });

            var pacBytes = await CryptoUpdateManager.DownloadWithRetryAsync(client, downloadUrl, progress);
            var tempPacFile = Path.Combine(MusicFolder, pacFilename);
            await File.WriteAllBytesAsync(tempPacFile, pacBytes, token);

            try
            {
                progressCallback($"Extracting {pacFilename}...", (double)i / totalFiles * 100 + (100.0 / totalFiles), 0);
                await PacExtractor.ExtractPacAsync(tempPacFile, MusicFolder, null, token);
            }
            finally
            {
                // Runs whether or not extraction throws, so no archive is left behind in the music
                // folder.
                if (File.Exists(tempPacFile)) File.Delete(tempPacFile);
            }

            // Post-extraction verification
            if (!CryptoUpdateManager.VerifyFileSha256(localFilePath, expectedSha256))
            {
                // Throwing here ends the loop, leaving later entries unsynced.
                throw new Exception($"Hash verification failed for {filename} after extraction.");
            }
            
            Logger.Log($"[SYNC] {filename} fully synced and verified.");
        }
        
        progressCallback("Song sync complete.", 100, 0);
    }

    private static bool IsInsideMusicFolder(string path)
    {
        var baseFull = Path.GetFullPath(MusicFolder);
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
        {
            baseFull += Path.DirectorySeparatorChar;
        }
        var full = Path.GetFullPath(path);
        // The appended separator keeps a sibling folder such as "Music2" from matching the prefix,
        // and the length test rejects the music folder itself.
        return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }
}

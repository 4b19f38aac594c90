/*
 * Downloads a URL over HTTP with retries and progress reports, checks a file's SHA-256 against a
 * hex string, and keeps the installed patch number in a text file. A download is held whole in
 * memory and returned as one array. The patch number's read and write share a relative path, so
 * both resolve against the current working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace C2JamLauncher;

public static class CryptoUpdateManager
{
    private const string LocalPatchFile = "./patchversion.txt";
    private const int MaxAttempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    public static async Task<byte[]> DownloadWithRetryAsync(HttpClient client, string url, IProgress<(double percent, double bytesPerSecond)>? progress = null)
    {
        // The loop ends only by return or rethrow: attempts 1 and 2 swallow any exception and wait
        // RetryDelay, and the exception from attempt 3 reaches the caller.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                long? total = response.Content.Headers.ContentLength;
                using var stream = await response.Content.ReadAsStreamAsync();
                using var body = new MemoryStream();
                var buffer = new byte[81920];
                var watch = Stopwatch.StartNew();
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    body.Write(buffer, 0, read);
                    // Percent stays 0 without a positive Content-Length; elapsed time is floored
                    // at 1 ms, e.g. 81,920 bytes after 0.5 s reports 163,840 bytes per second.
                    double percent = total > 0 ? body.Length * 100.0 / total.Value : 0;
                    progress?.Report((percent, body.Length / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
                }
                return body.ToArray();
            }
            catch (Exception) when (attempt < MaxAttempts)
            {
                await Task.Delay(RetryDelay);
            }
        }
    }

    public static bool VerifyFileSha256(string path, string expectedHex)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        string actualHex = Convert.ToHexString(SHA256.HashData(stream));
        // ToHexString yields uppercase, so case and whitespace around expectedHex are ignored.
        return string.Equals(actualHex, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static int GetLocalPatchNumber()
    {
        try
        {
            return int.Parse(File.ReadAllText(LocalPatchFile).Trim());
        }
        catch (Exception)
        {
            // A missing, unreadable or non-numeric file all count as patch 0.
            return 0;
        }
    }

    public static void SetLocalPatchNumber(int patchNumber)
    {
        File.WriteAllText(LocalPatchFile, patchNumber.ToString());
    }
}

/*
 * Tests the download, hash and patch-number helpers against a throwaway local HTTP server, and the
 * PAC extractor against archives built in memory. Serve answers a fixed list of responses in
 * order, WritePac builds archives byte by byte, and Reports collects progress reports. Paths such
 * as patchversion.txt are relative, so the tests share the working directory with anything else
 * run there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using C2JamLauncher;
using Xunit;

namespace C2JamLauncher.Tests;

public class UpdateTests
{
    private static readonly HttpClient Client = new HttpClient();

    private sealed class Reports : IProgress<(double percent, double bytesPerSecond)>
    {
        public readonly List<(double percent, double bytesPerSecond)> Items = new();
        public void Report((double percent, double bytesPerSecond) value) => Items.Add(value);
    }

    // Serves the given answers, one per request, on a free port of 127.0.0.1; returns the base url.
    private static string Serve(params (int status, byte[] body)[] answers)
    {
        // Binding port 0 lets the system pick a free port; the probe stops at once so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        string prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The background task serves exactly answers.Length requests, whatever their path, then
        // stops the listener, so any later request finds nothing listening.
        _ = Task.Run(async () =>
        {
            foreach (var (status, body) in answers)
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = status;
                // Setting ContentLength64 sends a Content-Length header, which
                // DownloadWithRetryAsync needs to report a nonzero percent.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            listener.Stop();
        });
        return prefix;
    }

    /// <summary>
    /// Layout, little-endian as BinaryWriter writes it: 8-byte magic, version, entry count, then
    /// per entry a ushort name length, the UTF-8 name, raw and compressed sizes as ulongs, a zero
    /// uint, and the raw deflate data.
    /// </summary>
    private static byte[] WritePac(uint version, params (string name, byte[] data)[] entries)
    {
        using var pac = new MemoryStream();
        using var writer = new BinaryWriter(pac);
        writer.Write(Encoding.ASCII.GetBytes("C2PACv1\0"));
        writer.Write(version);
        writer.Write((uint)entries.Length);
        foreach (var (name, data) in entries)
        {
            using var compressed = new MemoryStream();
            // The using block disposes the DeflateStream before ToArray, flushing its final block;
            // reading compressed inside the block would give truncated data.
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal))
                deflate.Write(data);
            byte[] compressedBytes = compressed.ToArray();
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            writer.Write((ushort)nameBytes.Length);
            writer.Write(nameBytes);
            writer.Write((ulong)data.Length);
            writer.Write((ulong)compressedBytes.Length);
            writer.Write(0u);
            writer.Write(compressedBytes);
        }
        writer.Flush();
        return pac.ToArray();
    }

    [Fact]
    public async Task PatchIsDownloadedWithProgressAndUnpacked()
    {
        // 200,000 random bytes barely compress, so the archive exceeds one 81,920-byte buffer and
        // the download loop reports more than once.
        byte[] song = RandomNumberGenerator.GetBytes(200_000);
        byte[] config = Encoding.UTF8.GetBytes("websvrport = 15000\n");
        byte[] pac = WritePac(1, ("config.ini", config), ("Music/song.ogg", song));
        string url = Serve((200, pac));
        var reports = new Reports();

        // Serve ignores the path, so update/1.pac only labels the request.
        byte[] downloaded = await CryptoUpdateManager.DownloadWithRetryAsync(Client, url + "update/1.pac", reports);

        Assert.Equal(pac, downloaded);
        // The last report is 100 because the body length reaches the Content-Length.
        Assert.Equal(100, reports.Items[^1].percent);
        string dir = Directory.CreateTempSubdirectory().FullName;
        string pacPath = Path.Combine(dir, "1.pac");
        await File.WriteAllBytesAsync(pacPath, downloaded);
        await PacExtractor.ExtractPacAsync(pacPath, Path.Combine(dir, "game"));
        Assert.Equal(config, File.ReadAllBytes(Path.Combine(dir, "game", "config.ini")));
        Assert.Equal(song, File.ReadAllBytes(Path.Combine(dir, "game", "Music", "song.ogg")));
    }

    [Fact]
    public async Task DownloadRetriesAFailedAttemptAndThrowsWhenAllFail()
    {
        // The 500 makes the first attempt throw; after the one-second delay the second attempt
        // gets the 200.
        string url = Serve((500, Encoding.UTF8.GetBytes("busy")), (200, Encoding.UTF8.GetBytes("1\tfirst.pac")));
        Assert.Equal("1\tfirst.pac", Encoding.UTF8.GetString(await CryptoUpdateManager.DownloadWithRetryAsync(Client, url + "patches.txt")));

        // One 404 per attempt: all three fail and the third HttpRequestException reaches the
        // caller.
        string failing = Serve((404, Array.Empty<byte>()), (404, Array.Empty<byte>()), (404, Array.Empty<byte>()));
        await Assert.ThrowsAsync<HttpRequestException>(() => CryptoUpdateManager.DownloadWithRetryAsync(Client, failing + "missing.txt"));
    }

    [Fact]
    public void VerifyFileSha256ComparesHexCaseAsideAndRefusesAMissingFile()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "song");
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("song")));

        // The helper's hex is uppercase, yet both casings must match.
        Assert.True(CryptoUpdateManager.VerifyFileSha256(path, hex.ToLowerInvariant()));
        Assert.True(CryptoUpdateManager.VerifyFileSha256(path, hex.ToUpperInvariant()));
        Assert.False(CryptoUpdateManager.VerifyFileSha256(path, new string('0', 64)));
        Assert.False(CryptoUpdateManager.VerifyFileSha256(path + ".missing", hex));
    }

    [Fact]
    public void LocalPatchNumberIsZeroUntilSet()
    {
        // File.Delete does not throw for an absent file, so this resets the patch file either way.
        File.Delete("./patchversion.txt");
        Assert.Equal(0, CryptoUpdateManager.GetLocalPatchNumber());

        CryptoUpdateManager.SetLocalPatchNumber(7);
        Assert.Equal(7, CryptoUpdateManager.GetLocalPatchNumber());
    }

    [Fact]
    public async Task PacExtractorRefusesABadHeaderAnotherVersionAndAnEntryOutsideTheFolder()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string bad = Path.Combine(dir, "bad.pac");
        // An archive with no entries whose first magic byte is overwritten.
        byte[] badBytes = WritePac(1);
        badBytes[0] = (byte)'X';
        File.WriteAllBytes(bad, badBytes);
        string v2 = Path.Combine(dir, "v2.pac");
        File.WriteAllBytes(v2, WritePac(2));

        await Assert.ThrowsAsync<InvalidDataException>(() => PacExtractor.ExtractPacAsync(bad, dir));
        await Assert.ThrowsAsync<NotSupportedException>(() => PacExtractor.ExtractPacAsync(v2, dir));

        string outside = Path.Combine(dir, "outside.pac");
        // With target dir/game, ../outside.txt would resolve to dir/outside.txt, which the test
        // checks stays unwritten.
        File.WriteAllBytes(outside, WritePac(1, ("../outside.txt", Encoding.UTF8.GetBytes("x"))));
        await Assert.ThrowsAsync<InvalidDataException>(() => PacExtractor.ExtractPacAsync(outside, Path.Combine(dir, "game")));
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
    }
}

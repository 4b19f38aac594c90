/*
 * Tests text lookup and logging: formatting with fallback to the key, that every key the main
 * window's source passes to GetString has a text, and that both log calls append lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using C2JamLauncher;
using Xunit;

namespace C2JamLauncher.Tests;

public class TextAndLogTests
{
    [Fact]
    public void GetStringFormatsArgumentsAndFallsBackToTheKey()
    {
        LocalizationManager.Initialize();

        string text = LocalizationManager.GetString("Downloading", "00001.pac", "1.5 MB/s");
        Assert.Contains("00001.pac", text);
        Assert.Contains("1.5 MB/s", text);
        Assert.Equal("NoSuchKey", LocalizationManager.GetString("NoSuchKey"));
    }

    [Fact]
    public void EveryKeyTheWindowUsesHasAText()
    {
        LocalizationManager.Initialize();
        // The window source is read from the test output folder, so it must be copied there at
        // build.
        string source = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MainWindow.xaml.cs"));
        var keys = Regex.Matches(source, @"GetString\(""(\w+)""").Select(m => m.Groups[1].Value).Distinct().ToList();

        // Only literal GetString("Key" calls match; 23 equals the entries Initialize sets, so any
        // added key changes this count.
        Assert.Equal(23, keys.Count);
        Assert.All(keys, key => Assert.NotEqual(key, LocalizationManager.GetString(key)));
    }

    [Fact]
    public void LogAndLogErrorAppendToLauncherLog()
    {
        string marker = Guid.NewGuid().ToString();
        Logger.Log($"started {marker}");
        Logger.LogError($"failed {marker}", new InvalidOperationException("disk full"));

        // launcher.log grows across runs, so the fresh GUID picks out only this run's two lines.
        string[] lines = File.ReadAllLines("launcher.log").Where(l => l.Contains(marker)).ToArray();
        Assert.Equal(2, lines.Length);
        Assert.Contains("started", lines[0]);
        Assert.Contains("disk full", lines[1]);
    }
}

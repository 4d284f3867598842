/*
 * Drives ComponentActions.Install against a Loopback server and records every progress text, so
 * each test can see which step an install reached before it threw. A last test calls Cleanup
 * directly on files whose hashes were recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ComponentActionsTests {
    private readonly List<string> progress = new List<string>();

    /// <summary>
    /// The progress callback keeps only the text, and the second delegate always returns false, so
    /// nothing is ever cancelled.
    /// </summary>
    private ComponentActions Actions() { return new ComponentActions((text, value, cancellable) => progress.Add(text), () => false); }

    private static string[] Folders() { return Directory.GetDirectories(Path.GetTempPath(), "lanvolia-vcredist-*"); }

    [Fact]
    public void WrongLengthIsRefusedBeforeVerification() {
        byte[] body = new byte[1000];
        // The server sends and declares 1000 bytes, but the package expects 999, so Install must
        // throw IOException before any verification text appears.
        using (var server = new Loopback(body, body.Length, false))
            Assert.Throws<IOException>(() => Actions().Install(server.Package(body, 999)));
        Assert.Contains("Загрузка Visual C++…", progress);
        Assert.DoesNotContain(progress, text => text.StartsWith("Проверка"));
    }

    [Fact]
    public void VerifiedDownloadStopsAtThePinnedHelperHashAndLeavesNoFolder() {
        byte[] body = new byte[300000];
        new Random(7).NextBytes(body);
        string[] before = Folders();
        ComponentActions actions = Actions();
        // The built helper is beside the tests but is not the pinned one, so it is refused.
        using (var server = new Loopback(body, body.Length, false))
            Assert.Throws<IOException>(() => actions.Install(server.Package(body, body.Length)));
        // Distinct collapses repeated reports, so this checks which steps appeared and in what
        // order.
        Assert.Equal(new[] { "Загрузка Visual C++…", "Проверка Visual C++…", "Установка Visual C++…" }, progress.Distinct());
        Assert.False(actions.Unsettled);
        Assert.Equal(before, Folders());
    }

    [Fact]
    public void CleanupKeepsChangedFilesAndFoldersThatAreNotEmpty() {
        string root = Programs.NewFolder("lanvolia-cleanup-"), sub = Path.Combine(root, "extracted");
        Directory.CreateDirectory(sub);
        string unchanged = Path.Combine(root, "a.exe"), changed = Path.Combine(root, "b.exe"), partial = Path.Combine(sub, "c.exe");
        foreach (string file in new[] { unchanged, changed, partial }) File.WriteAllText(file, "recorded");
        string hash = SetupSafety.Hash(new MemoryStream(File.ReadAllBytes(unchanged)));
        File.WriteAllText(changed, "changed");
        // The unchanged file and the null-hash file are expected to go, and so is the subfolder
        // once empty; b.exe no longer matches its recorded hash, so it stays.
        var owned = new Dictionary<string, string> { { unchanged, hash }, { changed, hash }, { partial, null } };

        ComponentActions.Cleanup(root, owned, new List<string> { root, sub });

        Assert.Equal(new[] { changed }, Directory.GetFileSystemEntries(root));
    }
}

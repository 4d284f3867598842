/*
 * Runs SetupComponents.exe with --check-directory inside a fresh temp folder and checks only its
 * exit code: 0 when the folder is made, 2 for paths the rules refuse, 3 when a file holds the
 * name, and 5 for a negative or non-numeric size.
 */
using System.IO;
using Xunit;

public class CheckDirectoryTests {
    // Each test starts SetupComponents.exe in a fresh working folder, where "C:\..." is one name.
    private readonly string work = Programs.NewFolder("check-directory-");

    private int Check(string folder, string size) {
        string stdout;
        // Single quotes keep the folder's backslashes and double quotes intact when mono splits
        // the arguments, and the output is ignored.
        return Programs.Run("SetupComponents.exe", "--check-directory '" + folder + "' " + size, work, out stdout);
    }

    [Fact]
    public void NewFolderIsCreatedAndReady() {
        Assert.Equal(0, Check(@"C:\Games\Test", "1000"));
        Assert.True(Directory.Exists(Path.Combine(work, @"C:\Games\Test")));
    }

    [Fact]
    public void PathRulesGiveTwo() {
        foreach (string folder in new[] { "", "C:\\Games\\\"Test", @"\\server\share", @"Games\Test", @"C:\Games\CON.txt", @"C:\Games." })
            Assert.True(Check(folder, "1000") == 2, folder);
        // A refused path must not leave anything in the working folder.
        Assert.Empty(Directory.GetFileSystemEntries(work));
    }

    [Fact]
    public void FileInTheWayGivesThree() {
        File.WriteAllText(Path.Combine(work, @"C:\Games"), "");
        Assert.Equal(3, Check(@"C:\Games", "1000"));
    }

    [Fact]
    public void BadSizeGivesFive() {
        Assert.Equal(5, Check(@"C:\Games\Test", "-1"));
        Assert.Equal(5, Check(@"C:\Games\Test", "many"));
    }
}

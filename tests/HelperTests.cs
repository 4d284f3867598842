using System.IO;
using Microsoft.Win32;
using Xunit;

// Needs stubs/setup: the signed installer stand-ins, libwintrust.so and the test root in the trust store.
public class HelperTests {
    private const string DirectX = "lanvolia-directx-helper.exe", VCRedist = "lanvolia-vcredist-helper.exe";
    private static readonly string Downloads = Path.Combine(Programs.Folder, "..", "stubs", "downloads", "dependencies");

    private static string Exit(int code) { return "{\"schemaVersion\":1,\"kind\":\"exit\",\"code\":" + code + "}"; }
    private const string Signature = "{\"schemaVersion\":1,\"kind\":\"signature\",\"code\":577}", Start = "{\"schemaVersion\":1,\"kind\":\"start\",\"code\":87}";

    /// <summary>Copies <paramref name="source"/> into a new folder in the temp folder under the
    /// installer's name; returns the folder and the copy's sha256.</summary>
    private static string Stage(string prefix, string source, string file, out string hash) {
        string folder = Programs.NewFolder(prefix);
        File.Copy(source, Path.Combine(folder, file));
        using (FileStream stream = File.OpenRead(source)) hash = SetupSafety.Hash(stream);
        return folder;
    }

    private static string Helper(string exe, string args) {
        string stdout;
        // A nonzero helper exit fails the test before its output is compared.
        Assert.Equal(0, Programs.Run(exe, args, Path.GetTempPath(), out stdout));
        return stdout;
    }

    [Fact]
    public void DirectXExtractsThenRunsSetup() {
        string hash, folder = Stage("lanvolia-directx-", Path.Combine(Downloads, "directx", "directx_Jun2010_redist.exe"), "directx_Jun2010_redist.exe", out hash);
        // The extract call must leave extracted/DXSETUP.exe in the folder. A second call with the
        // folder alone must also end with exit code 0.
        Assert.Equal(Exit(0), Helper(DirectX, folder + " extract " + hash));
        Assert.True(File.Exists(Path.Combine(folder, "extracted", "DXSETUP.exe")));
        Assert.Equal(Exit(0), Helper(DirectX, folder));
    }

    [Fact]
    public void DirectXRefusesWrongFilesFoldersAndArguments() {
        string hash, folder = Stage("lanvolia-directx-", Path.Combine(Downloads, "directx", "directx_Jun2010_redist.exe"), "directx_Jun2010_redist.exe", out hash);
        Assert.Equal(Signature, Helper(DirectX, folder + " extract " + new string('0', 64)));
        string unsigned = Stage("lanvolia-directx-", Path.Combine(Programs.Folder, VCRedist), "directx_Jun2010_redist.exe", out hash);
        Assert.Equal(Signature, Helper(DirectX, unsigned + " extract " + hash));
        Assert.Equal(Start, Helper(DirectX, Programs.NewFolder("other-") + " extract " + hash));
        // This folder carries the prefix but lies inside another staged folder. It is refused even
        // with the folder-only arguments that succeeded above.
        Assert.Equal(Start, Helper(DirectX, Directory.CreateDirectory(Path.Combine(folder, "lanvolia-directx-nested")).FullName));
        Assert.Equal(Start, Helper(DirectX, folder + " extract"));
    }

    [Fact]
    public void VCRedistInstallsAndRecordsTheRuntime() {
        const string key = @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86";
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
        string hash, folder = Stage("lanvolia-vcredist-", Path.Combine(Downloads, "vcredist", "vcredist2010_sp1_x86.exe"), "vcredist2010_sp1_x86.exe", out hash);
        Assert.Equal(Exit(0), Helper(VCRedist, folder + " vc2010 " + hash + " 10.0.40219.325"));
        using (RegistryKey installed = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(key))
            Assert.Equal(1, installed.GetValue("Installed"));
    }

    [Fact]
    public void VCRedistRefusesWrongFilesFoldersAndArguments() {
        string hash, folder = Stage("lanvolia-vcredist-", Path.Combine(Downloads, "vcredist", "vc_redist_v14_x86.exe"), "vc_redist_v14_x86.exe", out hash);
        Assert.Equal(Signature, Helper(VCRedist, folder + " vc14 " + new string('0', 64) + " 14.0"));
        string unsigned = Stage("lanvolia-vcredist-", Path.Combine(Programs.Folder, DirectX), "vc_redist_v14_x86.exe", out hash);
        Assert.Equal(Signature, Helper(VCRedist, unsigned + " vc14 " + hash + " 14.0"));
        Assert.Equal(Start, Helper(VCRedist, Programs.NewFolder("other-") + " vc14 " + hash + " 14.0"));
        Assert.Equal(Start, Helper(VCRedist, Directory.CreateDirectory(Path.Combine(folder, "lanvolia-vcredist-nested")).FullName + " vc14 " + hash + " 14.0"));
        // A missing version, an unknown package name and a non-numeric version each give the start
        // record.
        Assert.Equal(Start, Helper(VCRedist, folder + " vc14 " + hash));
        Assert.Equal(Start, Helper(VCRedist, folder + " vc2015 " + hash + " 14.0"));
        Assert.Equal(Start, Helper(VCRedist, folder + " vc14 " + hash + " latest"));
    }
}

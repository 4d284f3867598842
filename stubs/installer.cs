// Stand-in for Microsoft's installers: acts by its own file name. The DirectX redistributable
// unpacks a copy of itself as DXSETUP.exe; DXSETUP exits 0; the two VC++ redistributables record
// their runtime in HKLM where the VC++ helper reads it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

internal static class Installer {
    private static int Main(string[] args) {
        string self = Assembly.GetEntryAssembly().Location;
        switch (Path.GetFileName(self)) {
            case "directx_Jun2010_redist.exe":
                string target = args.Where(a => a.StartsWith("/T:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(3).Trim('"')).FirstOrDefault();
                if (target == null) return 1;
                Directory.CreateDirectory(target);
                File.Copy(self, Path.Combine(target, "DXSETUP.exe"), true);
                return 0;
            case "DXSETUP.exe":
                return 0;
            case "vcredist2010_sp1_x86.exe":
                return Record(@"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86", "10.0.40219.325");
            case "vc_redist_v14_x86.exe":
                return Record(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", "14.51.36247.0");
        }
        return 1;
    }

    private static int Record(string subKey, string version) {
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (RegistryKey key = root.CreateSubKey(subKey)) {
            key.SetValue("Installed", 1, RegistryValueKind.DWord);
            key.SetValue("Version", "v" + version);
        }
        return 0;
    }
}

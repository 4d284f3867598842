/*
 * Checks a Visual C++ redistributable installer in a named temp folder, runs it elevated and
 * reports the outcome as one JSON line on standard output. Main validates the four arguments and
 * confines the folder to the user temp directory. It then checks the file's SHA-256 against the
 * argument, its signature and signer name through MicrosoftSigned, and its PE header for an x86
 * image. InstalledVersion can skip the vc14 run and rechecks two installer exit codes. The process
 * always returns 0, so the result travels only in the JSON kind and code.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

internal static class VCRedistHelper {
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct TrustFile {
        public uint size; public string path; public IntPtr handle; public IntPtr subject;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData {
        public uint size; public IntPtr policy; public IntPtr sip; public uint ui; public uint revocation;
        public uint choice; public IntPtr file; public uint action; public IntPtr state; public IntPtr url;
        public uint flags; public uint context;
    }
    [DllImport("wintrust.dll", ExactSpelling=true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0 and the embedded signing certificate's
    /// simple name matches exactly. TrustFile sits in unmanaged memory because TrustData holds only
    /// a pointer to it.
    /// </summary>
    private static bool MicrosoftSigned(string path) {
        Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        TrustFile file = new TrustFile { size = (uint)Marshal.SizeOf(typeof(TrustFile)), path = path };
        IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
        Marshal.StructureToPtr(file, filePtr, false);
        TrustData data = new TrustData { size = (uint)Marshal.SizeOf(typeof(TrustData)), ui = 2, choice = 1, file = filePtr, action = 1 };
        try {
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
            using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                return cert.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Corporation";
        } finally {
            // Calls again with action 2 to release the state the first call left in data, even
            // after a failure, before the unmanaged block and its marshalled path string are
            // freed.
            data.action = 2;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            Marshal.DestroyStructure(filePtr, typeof(TrustFile)); Marshal.FreeHGlobal(filePtr);
        }
    }
    /// <summary>
    /// Walks from the folder up to the root and throws if any level is missing or is a reparse
    /// point, so a link anywhere in the chain ends as a start error.
    /// </summary>
    private static void CheckDirectory(string path) {
        for (DirectoryInfo info = new DirectoryInfo(path); info != null; info = info.Parent)
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException();
    }
    private static void Result(string kind, int code) {
        // For example, Result("exit", 0) writes {"schemaVersion":1,"kind":"exit","code":0}. Every
        // caller passes a fixed literal as kind.
        Console.Out.WriteLine("{\"schemaVersion\":1,\"kind\":\"" + kind + "\",\"code\":" + code + "}");
        Console.Out.Flush();
    }
    /// <summary>
    /// Uses the 32-bit registry view: vc14 reads the 14.0 runtime key and any other id reads the
    /// 10.0 key. An exception, a missing key or Installed not equal to 1 yields false.
    /// </summary>
    private static bool InstalledVersion(string id, Version minimum, bool strictlyNewer) {
        try {
            string subKey = id == "vc14"
                ? @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"
                : @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86";
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = root.OpenSubKey(subKey)) {
                if (key == null || Convert.ToInt32(key.GetValue("Installed", 0)) != 1) return false;
                string text = Convert.ToString(key.GetValue("Version", "")).TrimStart('v', 'V');
                Version installed;
                if (!Version.TryParse(text, out installed)) {
                    if (key.GetValue("Major") == null || key.GetValue("Minor") == null || key.GetValue("Bld") == null || key.GetValue("Rbld") == null) return false;
                    installed = new Version(Convert.ToInt32(key.GetValue("Major")), Convert.ToInt32(key.GetValue("Minor")), Convert.ToInt32(key.GetValue("Bld")), Convert.ToInt32(key.GetValue("Rbld")));
                }
                return strictlyNewer ? installed > minimum : installed >= minimum;
            }
        } catch { return false; }
    }

    [STAThread]
    private static int Main(string[] args) {
        bool launched = false;
        try {
            Version minimum;
            // Expects the folder, vc2010 or vc14, a lowercase 64-hex SHA-256 and a minimum
            // version. Any mismatch reports start with code 87.
            if (args.Length != 4 || (args[1] != "vc2010" && args[1] != "vc14")
                || !Regex.IsMatch(args[2], "^[a-f0-9]{64}$") || !Version.TryParse(args[3], out minimum)) {
                Result("start", 87); return 0;
            }
            string dir = Path.GetFullPath(args[0]);
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            // The folder must sit directly inside the temp directory, and its name must begin with
            // the fixed prefix.
            if (!Path.GetDirectoryName(dir).TrimEnd(Path.DirectorySeparatorChar).Equals(temp, StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(dir).StartsWith("lanvolia-vcredist-", StringComparison.Ordinal)) {
                Result("start", 87); return 0;
            }
            CheckDirectory(dir);
            string path = Path.Combine(dir, args[1] == "vc2010" ? "vcredist2010_sp1_x86.exe" : "vc_redist_v14_x86.exe");
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                Result("signature", 577); return 0;
            }
            // Read-only sharing refuses other writers for as long as this stream is open, and that
            // span covers the checks, the launch and the wait.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (SHA256 sha = SHA256.Create()) {
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (actual != args[2] || !MicrosoftSigned(path)) {
                        Result("signature", 577); return 0;
                    }
                }
                // leaveOpen keeps the stream usable after the reader is disposed. Position is
                // reset because hashing read it to the end.
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true)) {
                    stream.Position = 0;
                    if (reader.ReadUInt16() != 0x5A4D) { Result("signature", 577); return 0; }
                    // Offset 60 holds the PE header offset. There, the signature and machine
                    // fields must match a 32-bit x86 PE image.
                    stream.Position = 60;
                    uint pe = reader.ReadUInt32();
                    stream.Position = pe;
                    if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x014C) {
                        Result("signature", 577); return 0;
                    }
                }
                // Only vc14 can skip the run, and only when an installed runtime is strictly newer
                // than minimum.
                if (args[1] == "vc14" && InstalledVersion(args[1], minimum, true)) {
                    Result("exit", 0); return 0;
                }
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = path;
                startInfo.Arguments = args[1] == "vc2010" ? "/q /norestart" : "/install /quiet /norestart";
                startInfo.WorkingDirectory = dir;
                startInfo.UseShellExecute = true;
                // Shell execute with runas requests elevation. A declined prompt raises
                // Win32Exception with 1223, which is reported as cancelled.
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                using (Process process = Process.Start(startInfo)) {
                    if (process == null) { Result("unsettled", 2); return 0; }
                    // launched is true only during the wait, so an exception thrown there is
                    // reported as unsettled.
                    launched = true;
                    process.WaitForExit();
                    int code = process.ExitCode;
                    launched = false;
                    // These two codes get a second registry check using >=, so a runtime equal to
                    // minimum turns them into 0.
                    if (code == 1638 || code == unchecked((int)0x80070666))
                        if (InstalledVersion(args[1], minimum, false)) code = 0;
                    Result("exit", code);
                }
            }
        }
        catch (Win32Exception exception) {
            // Reports the native error code with kind unsettled during the wait, cancelled for
            // 1223, and start otherwise.
            Result(launched ? "unsettled" : exception.NativeErrorCode == 1223 ? "cancelled" : "start",
                exception.NativeErrorCode);
        }
        catch { Result(launched ? "unsettled" : "start", 1); }
        return 0;
    }
}

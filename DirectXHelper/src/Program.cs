/*
 * Runs a DirectX installer in one of two modes chosen by the arguments, after confining all work
 * to a folder named "lanvolia-directx-…" directly inside the temp directory. With a folder,
 * "extract" and a 64-character lowercase hex hash, it checks the redist's SHA-256 and Microsoft
 * signature, then unpacks it into "extracted". With only a folder, it checks the extracted
 * DXSETUP.exe's signature and runs it elevated. Every outcome is one JSON line on standard output,
 * and Main returns 0 from each of its exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

internal static class DirectXHelper {
  /// <summary>
  /// Marshaled layout of the file record WinVerifyTrust reads; size must hold the struct's
  /// marshaled size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct TrustFile {
    public uint size;
    public string path;
    public IntPtr handle;
    public IntPtr subject;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct TrustData {
    public uint size;
    public IntPtr policy;
    public IntPtr sip;
    public uint ui;
    public uint revocation;
    public uint choice;
    public IntPtr file;
    public uint action;
    public IntPtr state;
    public IntPtr url;
    public uint flags;
    public uint context;
  }

  [DllImport("wintrust.dll", ExactSpelling = true)]
  private static extern int WinVerifyTrust(
    IntPtr window,
    ref Guid action,
    ref TrustData data
  );

  /// <summary>
  /// Passes only if WinVerifyTrust accepts the file and the signer's simple name matches exactly; a
  /// valid signature from any other signer returns false.
  /// </summary>
  private static bool MicrosoftSigned(string path) {
    var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    var file = new TrustFile();
    file.size = (uint)Marshal.SizeOf(typeof(TrustFile));
    file.path = path;
    // The record goes into unmanaged memory because TrustData refers to it by pointer;
    // DestroyStructure later frees the marshaled path string before the block itself is freed.
    var fileMemory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
    Marshal.StructureToPtr(file, fileMemory, false);
    var data = new TrustData();
    data.size = (uint)Marshal.SizeOf(typeof(TrustData));
    data.ui = 2;
    data.choice = 1;
    data.file = fileMemory;
    data.action = 1;
    try {
      // Any nonzero status means the signature was not trusted.
      if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) {
        return false;
      }
      using (var certificate = new X509Certificate2(
        X509Certificate.CreateFromSignedFile(path))) {
        return certificate.GetNameInfo(
          X509NameType.SimpleName,
          false
        ) == "Microsoft Corporation";
      }
    } finally {
      // A second call with action 2 releases the verification state the first call left in
      // data.state, and it runs even when verification failed.
      data.action = 2;
      WinVerifyTrust(IntPtr.Zero, ref action, ref data);
      Marshal.DestroyStructure(fileMemory, typeof(TrustFile));
      Marshal.FreeHGlobal(fileMemory);
    }
  }

  private static void CheckDirectory(string path) {
    // Walks from the folder up to the drive root; a missing or reparse-point ancestor throws,
    // which Main reports as "start" with code 1.
    for (var cursor = new DirectoryInfo(path); cursor != null; cursor = cursor.Parent) {
      if (!cursor.Exists ||
          (cursor.Attributes & FileAttributes.ReparsePoint) != 0) {
        throw new IOException();
      }
    }
  }

  private static void Result(string kind, int code) {
    // Built by concatenation; kind is always one of Main's fixed literals.
    Console.Out.WriteLine("{\"schemaVersion\":1,\"kind\":\"" + kind +
      "\",\"code\":" + code + "}");
    Console.Out.Flush();
  }

  [STAThread]
  private static int Main(string[] args) {
    var started = false;
    try {
      // Example: folder, "extract", then a 64-character lowercase hex string selects extract mode;
      // uppercase hex fails the regex.
      var extract = args.Length == 3 && args[1] == "extract" &&
        Regex.IsMatch(args[2], "^[a-f0-9]{64}$");
      if (args.Length != 1 && !extract) {
        Result("start", 87);
        return 0;
      }
      var folder = Path.GetFullPath(args[0]);
      // Trimming the trailing separator lets a temp path like "C:\Temp\" compare equal to the
      // parent "C:\Temp".
      var temporary = Path.GetFullPath(Path.GetTempPath()).TrimEnd(
        Path.DirectorySeparatorChar
      );
      var parent = Path.GetDirectoryName(folder);
      if (!parent.TrimEnd(Path.DirectorySeparatorChar).Equals(
            temporary,
            StringComparison.OrdinalIgnoreCase
          ) ||
          !Path.GetFileName(folder).StartsWith(
            "lanvolia-directx-",
            StringComparison.Ordinal
          )) {
        Result("start", 87);
        return 0;
      }
      CheckDirectory(folder);
      var extracted = Path.Combine(folder, "extracted");
      if (extract) {
        var installer = Path.Combine(
          folder,
          "directx_Jun2010_redist.exe"
        );
        if (!File.Exists(installer) ||
            (File.GetAttributes(installer) & FileAttributes.ReparsePoint) != 0) {
          Result("signature", 577);
          return 0;
        }
        using (var stream = new FileStream(
                 installer,
                 FileMode.Open,
                 FileAccess.Read,
                 FileShare.Read)) {
          using (var hash = SHA256.Create()) {
            // The hex dump "AB-CD…" becomes "abcd…" so it matches the lowercase argument.
            if (BitConverter.ToString(hash.ComputeHash(stream))
                            .Replace("-", "").ToLowerInvariant() != args[2] ||
                !MicrosoftSigned(installer)) {
              Result("signature", 577);
              return 0;
            }
          }
          var extractInfo = new ProcessStartInfo();
          extractInfo.FileName = installer;
          extractInfo.Arguments = "/Q /C /T:\"" + extracted + "\"";
          extractInfo.WorkingDirectory = folder;
          extractInfo.UseShellExecute = false;
          extractInfo.CreateNoWindow = true;
          using (var extraction = Process.Start(extractInfo)) {
            if (extraction == null) {
              Result("start", 2);
              return 0;
            }
            // started is true only while a child runs, so a failure then is reported as
            // "unsettled" rather than "start".
            started = true;
            extraction.WaitForExit();
            var extractCode = extraction.ExitCode;
            started = false;
            Result("exit", extractCode);
          }
        }
        return 0;
      }
      var setup = Path.Combine(extracted, "DXSETUP.exe");
      CheckDirectory(extracted);
      if (!File.Exists(setup) ||
          (File.GetAttributes(setup) & FileAttributes.ReparsePoint) != 0 ||
          !MicrosoftSigned(setup)) {
        Result("signature", 577);
        return 0;
      }
      var startInfo = new ProcessStartInfo();
      startInfo.FileName = setup;
      startInfo.Arguments = "/silent";
      startInfo.WorkingDirectory = extracted;
      // The "runas" verb requires shell execution, which is why this start differs from the
      // extraction's.
      startInfo.UseShellExecute = true;
      startInfo.Verb = "runas";

      startInfo.WindowStyle = ProcessWindowStyle.Normal;
      int code;
      using (var process = Process.Start(startInfo)) {
        if (process == null) {
          Result("unsettled", 2);
          return 0;
        }
        started = true;
        process.WaitForExit();
        code = process.ExitCode;
        started = false;
      }
      // An exit code of -9 triggers one retry with the same elevated settings but no "/silent"
      // argument.
      if (code == -9) {
        startInfo.Arguments = "";
        using (var fallback = Process.Start(startInfo)) {
          if (fallback == null) {
            Result("unsettled", 2);
            return 0;
          }
          started = true;
          fallback.WaitForExit();
          code = fallback.ExitCode;
          started = false;
        }
      }
      Result("exit", code);
    } catch (System.ComponentModel.Win32Exception error) {
      // A Win32 failure before any child started is "cancelled" for native code 1223 and "start"
      // otherwise, always carrying the native code.
      Result(started ? "unsettled" : error.NativeErrorCode == 1223 ? "cancelled" : "start", error.NativeErrorCode);
    } catch {
      Result(started ? "unsettled" : "start", 1);
    }
    return 0;
  }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Tests share /tmp, the window system and the helpers' registry keys, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Programs {
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>Starts a built program the way SetupComponents starts its helpers; arguments are
    /// split by mono, so single quotes keep backslashes and double quotes as they are.</summary>
    internal static int Run(string exe, string args, string cwd, out string stdout) {
        using (Process process = Process.Start(new ProcessStartInfo { FileName = Path.Combine(Folder, exe), Arguments = args, WorkingDirectory = cwd, UseShellExecute = false, RedirectStandardOutput = true })) {
            stdout = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    internal static string NewFolder(string prefix) {
        string folder = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

/// <summary>An HTTP server on 127.0.0.1 that answers every request with Content-Length
/// <c>length</c> and the given body; a stalling server sends its first byte, then holds the
/// connection until it is disposed.</summary>
internal sealed class Loopback : IDisposable {
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly ManualResetEvent stop = new ManualResetEvent(false);
    internal readonly ManualResetEvent Sending = new ManualResetEvent(false);

    internal Loopback(byte[] body, long length, bool stall) {
        listener.Start();
        new Thread(delegate() {
            try {
                while (true) using (TcpClient client = listener.AcceptTcpClient()) using (NetworkStream stream = client.GetStream()) {
                    byte[] buffer = new byte[4096]; string request = "";
                    while (!request.Contains("\r\n\r\n")) request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, stall ? 1 : body.Length);
                    Sending.Set();
                    if (stall) stop.WaitOne();
                }
            } catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>A vc2010 package at this server whose hash is the body's and whose size is <paramref name="size"/>.</summary>
    internal ComponentPackage Package(byte[] body, long size) {
        return new ComponentPackage("vc2010", "Visual C++", "vcredist2010_sp1_x86.exe", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/vc.exe", SetupSafety.Hash(new MemoryStream(body)), "10.0.40219.325", size);
    }

    public void Dispose() { stop.Set(); listener.Stop(); }
}

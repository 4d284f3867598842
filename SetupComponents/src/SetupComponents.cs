/*
 * Installs optional game runtime packages, or in a separate mode checks a chosen install folder
 * and reports the result as an exit code. Main picks the mode. For installation,
 * ComponentPlan.Select turns the flags into a package list, and ComponentWindow runs
 * ComponentPlan.Run on a thread-pool thread. There, ComponentActions.Install downloads each
 * package into a fresh temp folder, checks its size and SHA-256, verifies a bundled helper
 * executable by hash and runs it. The window and the worker share the cancelled flag, the
 * in-flight HttpWebRequest and the Unsettled flag. Progress reaches the UI through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Hash is a lowercase hex SHA-256 digest in the format SetupSafety.Hash produces. Size is the
/// exact byte count the download must reach. Version is passed to the Visual C++ helper and is
/// empty for DirectX.
/// </summary>
internal sealed class ComponentPackage { internal readonly string Id, Name, File, Url, Hash, Version; internal readonly long Size; internal ComponentPackage(string id,string name,string file,string url,string hash,string version,long size){Id=id;Name=name;File=file;Url=url;Hash=hash;Version=version;Size=size;} }
internal interface IComponentActions { void Install(ComponentPackage package); }
/// <summary>
/// Code becomes the process exit code in --check-directory mode: 2 for an unacceptable path, 3 for
/// a link or file in the path, 4 for a drive that is unusable or short of space.
/// </summary>
internal sealed class SetupTargetError : IOException {
    internal readonly int Code;
    internal SetupTargetError(int code, string message): base(message) { Code = code; }
}
internal static class SetupSafety {
    /// <summary>
    /// Walks from path up to the drive root and throws if any ancestor is a file or a directory
    /// with a reparse point (symlink or junction). Components that do not exist yet pass, because
    /// neither File.Exists nor d.Exists is true for them.
    /// </summary>
    internal static void Parents(string path){
        for(DirectoryInfo d=new DirectoryInfo(path); d!=null; d=d.Parent)
            if(File.Exists(d.FullName)||(d.Exists&&((d.Attributes&FileAttributes.ReparsePoint)!=0)))throw new SetupTargetError(3,"Путь содержит файловую ссылку или занят файлом");
    }
    /// <summary>
    /// Checks the raw string first, then the normalized path, then the file system. As a side
    /// effect it creates the folder. It returns the full path without a trailing backslash.
    /// </summary>
    internal static string CheckTarget(string input, long required){
        if(required<0)throw new ArgumentException();
        if(string.IsNullOrWhiteSpace(input)||input.IndexOfAny(new char[]{'"','*','?','|','<','>','\r','\n'})>=0||input.StartsWith("\\\\"))throw new SetupTargetError(2,"Выберите обычную локальную папку.");
        if(input.Length<3||input[1]!=':'||input[2]!='\\')throw new SetupTargetError(2,"Укажите полный локальный путь.");
        // Trailing backslashes are trimmed first, so "C:\Games\" yields only the segment "Games".
        // Segments with a trailing dot or space, a colon, or a device name such as "nul" or
        // "COM1.txt" are rejected.
        foreach(string s in input.Substring(3).TrimEnd('\\').Split('\\'))if(s.EndsWith(".")||s.EndsWith(" ")||s.IndexOf(':')>=0||Regex.IsMatch(s,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])([.]|$)",RegexOptions.IgnoreCase))throw new SetupTargetError(2,"Некорректное имя папки.");
        string target=Path.GetFullPath(input).TrimEnd('\\');
        // The length is checked after GetFullPath collapses "..". "C:\" trims to "C:" with length
        // 2, so a bare drive root is rejected.
        if(target.Length>160||target.Length<4||input.Length<3||input[1]!=':'||input[2]!='\\')throw new SetupTargetError(2,"Укажите полный путь к папке длиной до 160 символов.");
        Parents(target);
        string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Appending "\\" before the prefix test keeps a sibling such as "C:\WindowsGames" from
        // matching the Windows folder.
        if(target.Equals(windows,StringComparison.OrdinalIgnoreCase)||target.StartsWith(windows+"\\",StringComparison.OrdinalIgnoreCase))throw new SetupTargetError(2,"Выберите папку вне каталога Windows.");
        DriveInfo drive=new DriveInfo(Path.GetPathRoot(target));
        if(!drive.IsReady||drive.DriveType==DriveType.Network||drive.AvailableFreeSpace<required)throw new SetupTargetError(4,"Диск недоступен или на нём недостаточно свободного места.");
        Directory.CreateDirectory(target);
        // Checked again after CreateDirectory, so the returned path is validated as it now exists
        // on disk.
        Parents(target);
        string probe=Path.Combine(target,".lanvolia-setup-probe-"+Guid.NewGuid().ToString("N"));
        // Writing one byte proves the folder is writable. CreateNew with a random name cannot hit
        // an existing file, and DeleteOnClose removes the probe on dispose.
        using(FileStream stream=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose))stream.WriteByte(1);
        return target;
    }
    /// <summary>
    /// Hashes from the stream's current position to its end.
    /// </summary>
    internal static string Hash(Stream stream){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Returns the file open with FileShare.Read and rewound to 0, so it cannot be rewritten while
    /// the caller holds it. A size of -1 skips the length check. On mismatch the stream is disposed
    /// before the exception propagates.
    /// </summary>
    internal static FileStream Verified(string path,string expected,long size){Parents(Path.GetDirectoryName(path));if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Файл содержит файловую ссылку.");FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);try{if((size>=0&&stream.Length!=size)||Hash(stream)!=expected)throw new IOException("Проверка загруженного файла не пройдена.");stream.Position=0;return stream;}catch{stream.Dispose();throw;}}
}
internal static class ComponentPlan {
    /// <summary>
    /// Accepts only --directx and --vcredist, each at most once. An unknown or repeated flag, or no
    /// flags at all, throws, and Main turns that into exit code 2. The result follows the order of
    /// SetupPackages.All, not the order of the arguments.
    /// </summary>
    internal static List<ComponentPackage> Select(string[] args){
        bool dx=false,vc=false;
        foreach(string a in args)if(a=="--directx"&&!dx)dx=true;else if(a=="--vcredist"&&!vc)vc=true;else throw new ArgumentException();
        if(!dx&&!vc)throw new ArgumentException();
        var result=new List<ComponentPackage>();
        // --vcredist selects every entry whose Id is not "directx", so both Visual C++ packages.
        foreach(ComponentPackage p in SetupPackages.All)if(p.Id=="directx"?dx:vc)result.Add(p);
        return result;
    }
    /// <summary>
    /// Installs in plan order and returns the display names that failed. Both Visual C++ entries
    /// share one name, so the Contains check lists it once.
    /// </summary>
    internal static List<string> Run(List<ComponentPackage> plan,IComponentActions actions,Func<bool> cancelled){
        var failures=new List<string>();
        bool skipCascade=false;
        foreach(ComponentPackage p in plan){
            // The window passes a delegate that also returns true once Unsettled is set. A helper
            // that ended in an unknown state therefore stops all remaining packages.
            if(cancelled())break;
            // After vc2010 fails, vc14 is skipped without being added to failures. This relies on
            // vc2010 coming earlier in the plan.
            if(p.Id=="vc14"&&skipCascade)continue;
            try{actions.Install(p);}
            catch(OperationCanceledException){break;}catch{if(!failures.Contains(p.Name))failures.Add(p.Name);if(p.Id=="vc2010")skipCascade=true;}
        }
        return failures;
    }
}
internal sealed class ComponentActions : IComponentActions {
    private readonly Action<string,int,bool> progress;
    private readonly Func<bool> cancelled;
    /// <summary>
    /// Volatile so the UI thread's cancel handler sees the current request. Aborting it makes
    /// GetResponse or Read throw on the worker.
    /// </summary>
    internal volatile HttpWebRequest Request;
    /// <summary>
    /// Set when a helper run did not finish with recognized output. It suppresses cleanup of that
    /// temp folder and, through the cancel delegate, stops further packages.
    /// </summary>
    internal bool Unsettled;
    internal ComponentActions(Action<string,int,bool> progress,Func<bool> cancelled){this.progress=progress;this.cancelled=cancelled;}
    private void CheckCancel(){if(cancelled())throw new OperationCanceledException();}
    /// <summary>
    /// With helper false, returns the raw exit code. With helper true, stdout must be a JSON object
    /// with schemaVersion 1, a kind and an integer code, and only kind "exit" returns that code.
    /// </summary>
    private int Run(string executable,string args,string cwd,bool helper){
        using(Process process=Process.Start(new ProcessStartInfo{FileName=executable,Arguments=args,WorkingDirectory=cwd,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true}))
        {
        if(process==null)throw new IOException();
        bool completed=false;
        try{
            string stdout="";char[] buffer=new char[256];int count;
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe. Output over 4096 characters is treated as a failure.
            while((count=process.StandardOutput.Read(buffer,0,buffer.Length))>0){if(stdout.Length+count>4096)throw new IOException();stdout+=new string(buffer,0,count);}
            process.WaitForExit();
            if(!helper){completed=true;return process.ExitCode;}
            Dictionary<string,object> document=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(stdout);
            if(process.ExitCode!=0||!document.ContainsKey("schemaVersion")||!(document["schemaVersion"] is int)||(int)document["schemaVersion"]!=1||!document.ContainsKey("kind")||!document.ContainsKey("code")||!(document["code"] is int))throw new IOException();
            string kind=document["kind"] as string;
            if(kind!="exit"&&kind!="cancelled"&&kind!="signature"&&kind!="start")throw new IOException();
            // The four recognized kinds all count as completed, so a non-exit kind fails this
            // install without setting Unsettled. Malformed output, output over the limit or a
            // nonzero process exit leave completed false.
            completed=true;
            if(kind!="exit")throw new IOException();
            return Convert.ToInt32(document["code"]);
        }finally{if(!completed)Unsettled=true;}
        }
    }
    /// <summary>
    /// Rejects embedded quotes, which would end the quoted argument early.
    /// </summary>
    internal static string Quote(string value){if(value.IndexOf('"')>=0)throw new ArgumentException();return "\""+value+"\"";}
    public void Install(ComponentPackage p){
        string temp=null;
        bool created=false;
        // owned maps each file to the hash it must still have before it may be deleted. Null means
        // delete unconditionally. directories lists folders to remove once empty.
        Dictionary<string,string> owned=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        List<string> directories=new List<string>();
        try{
            CheckCancel();SetupSafety.Parents(Path.GetTempPath());
            // Requires four times the package size plus 64 MiB. For DirectX that is 100,275,120 ×
            // 4 + 67,108,864 = 468,209,344 bytes.
            if(new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace<p.Size*4+67108864L)throw new IOException();
            temp=Path.Combine(Path.GetTempPath(),(p.Id=="directx"?"lanvolia-directx-":"lanvolia-vcredist-")+Guid.NewGuid().ToString());
            if(Directory.Exists(temp)||File.Exists(temp))throw new IOException();
            // created is set only after the folder exists, so finally never cleans a folder this
            // call did not make.
            Directory.CreateDirectory(temp);created=true;directories.Add(temp);
            // Registered with a null hash before downloading, so a partial file is always deleted.
            string file=Path.Combine(temp,p.File);owned.Add(file,null);
            progress("Загрузка "+p.Name+"…",0,true);
            // With redirects and decompression off, the bytes written are exactly the served body.
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(p.Url);Request=request;request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.AutomaticDecompression=DecompressionMethods.None;
            using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
            {
                // A ContentLength of -1 (unknown) is allowed here; the byte count in the loop
                // enforces the size instead.
                if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=p.Size)||!string.IsNullOrEmpty(response.ContentEncoding))throw new IOException();
                using(Stream source=response.GetResponseStream())
                using(FileStream destination=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    byte[] buffer=new byte[65536];long total=0;int count;
                    while((count=source.Read(buffer,0,buffer.Length))>0)
                    {
                        CheckCancel();total+=count;if(total>p.Size)throw new IOException();destination.Write(buffer,0,count);
                        // Percentage of Size. For example, 50,137,560 of 100,275,120 bytes shows
                        // 50.
                        progress("Загрузка "+p.Name+"…",(int)(total*100/p.Size),true);
                    }
                    destination.Flush(true);
                    if(total!=p.Size)throw new IOException();
                }
            }
            // Clearing Request means a later Cancel click only sets the flag and does not abort a
            // finished request.
            Request=null;CheckCancel();
            progress("Проверка "+p.Name+"…",100,true);
            // The package stays open with read sharing while the helper runs, so it cannot be
            // replaced between the hash check and its use.
            using(FileStream verified=SetupSafety.Verified(file,p.Hash,p.Size))
            {
            // With its hash recorded, cleanup deletes the package only if its content is
            // unchanged.
            owned[file]=p.Hash;CheckCancel();
            // cancellable false switches the bar to marquee and disables Cancel. Closing the
            // window is also refused while this lasts.
            progress("Установка "+p.Name+"…",100,false);
            string directory=AppDomain.CurrentDomain.BaseDirectory,helper=Path.Combine(directory,p.Id=="directx"?"lanvolia-directx-helper.exe":"lanvolia-vcredist-helper.exe");
            const string hash="4eb0d3b7aae2316544d867e6177a3d8df5e6fa111bbc3ff60339d6a997944814", vcHash="da2cdbf9b760c01c6d9d4fffb1e0a39209e4a6587e455963c7c1c8466fe8c996";
            using(FileStream helperFile=SetupSafety.Verified(helper,p.Id=="directx"?hash:vcHash,-1))
            {
                if(p.Id=="directx")
                {
                    string work=Path.Combine(temp,"extracted");
                    // The first DirectX call extracts into temp. Remember then records the
                    // extracted tree before the second call installs from it.
                    if(Run(helper,Quote(temp)+" extract "+p.Hash,temp,true)!=0)throw new IOException();
                    SetupSafety.Parents(work);Remember(work,owned,directories);
                    // 3010 is the Windows "success, reboot required" code and counts as success.
                    int code=Run(helper,Quote(temp),temp,true);if(code!=0&&code!=3010)throw new IOException();
                }
                else
                {
                    int code=Run(helper,Quote(temp)+" "+p.Id+" "+p.Hash+" "+p.Version,temp,true);if(code!=0&&code!=3010)throw new IOException();
                }
            }
            }
        }finally{Request=null;if(created&&!Unsettled)Cleanup(temp,owned,directories);}
    }
    /// <summary>
    /// Recursively records every directory and each file's current hash. A file with a reparse
    /// point throws, and Parents rejects linked directories.
    /// </summary>
    private static void Remember(string directory,Dictionary<string,string> owned,List<string> directories)
    {
        SetupSafety.Parents(directory);directories.Add(directory);
        foreach(string file in Directory.GetFiles(directory))
        {
            if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException();
            using(FileStream stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))owned[file]=SetupSafety.Hash(stream);
        }
        foreach(string child in Directory.GetDirectories(directory))Remember(child,owned,directories);
    }
    /// <summary>
    /// Best effort: every exception is swallowed, so the first error silently stops the rest of the
    /// removal.
    /// </summary>
    internal static void Cleanup(string root,Dictionary<string,string> owned,List<string> directories)
    {
        try
        {
            SetupSafety.Parents(root);
            foreach(KeyValuePair<string,string> item in owned)
            {
                SetupSafety.Parents(Path.GetDirectoryName(item.Key));
                if(File.Exists(item.Key)&&(File.GetAttributes(item.Key)&FileAttributes.ReparsePoint)==0)
                {
                    if(item.Value!=null)
                    {
                        using(FileStream stream=new FileStream(item.Key,FileMode.Open,FileAccess.Read,FileShare.Read))
                        {
                            // A file whose content changed is kept, and its folder then stays
                            // non-empty and is not removed.
                            if(SetupSafety.Hash(stream)!=item.Value)continue;
                        }
                    }
                    File.Delete(item.Key);
                }
            }
            // Sorting longest path first removes temp\extracted\sub before temp\extracted before
            // temp.
            directories.Sort(delegate(string a,string b){return b.Length.CompareTo(a.Length);});
            foreach(string directory in directories)
            {
                SetupSafety.Parents(directory);
                if(Directory.GetFileSystemEntries(directory).Length==0)Directory.Delete(directory);
            }
        }
        catch{}
    }
}
internal static class SetupPackages {
    internal const string DirectXHelperHash = "4eb0d3b7aae2316544d867e6177a3d8df5e6fa111bbc3ff60339d6a997944814";
    internal const string VCRedistHelperHash = "da2cdbf9b760c01c6d9d4fffb1e0a39209e4a6587e455963c7c1c8466fe8c996";
    /// <summary>
    /// Order matters: ComponentPlan.Run needs vc2010 before vc14. Each size must be the exact byte
    /// count of the served file.
    /// </summary>
    internal static readonly ComponentPackage[] All = new[]{
        new ComponentPackage("directx","DirectX","directx_Jun2010_redist.exe","https://downloads.example/dependencies/directx/directx_Jun2010_redist.exe","053f76dcbb28802e23341b6a787e3b0791c0fa5c8d4d011b1044172dbf89c73b","",100275120),
        new ComponentPackage("vc2010","Visual C++","vcredist2010_sp1_x86.exe","https://downloads.example/dependencies/vcredist/vcredist2010_sp1_x86.exe","99dce3c841cc6028560830f7866c9ce2928c98cf3256892ef8e6cf755147b0d8","10.0.40219.325",8993744),
        new ComponentPackage("vc14","Visual C++","vc_redist_v14_x86.exe","https://downloads.example/dependencies/vcredist/vc_redist_v14_x86.exe","f0bab33a302b3cdb2e11113760d016f54fd3d2632c65ba7834fac4f0abd7f1a3","14.51.36247.0",6941536)
    };
}
internal sealed class ComponentWindow : Form {
    /// <summary>
    /// cancelled is volatile because the worker reads it. active stays true until the worker
    /// reports completion. canCancel mirrors the last progress report.
    /// </summary>
    private readonly Label status; private readonly ProgressBar bar; private readonly Button button; private volatile bool cancelled; private bool active=true; private bool canCancel=true; private ComponentActions actions;
    internal ComponentWindow(List<ComponentPackage> plan){ this.Text="Компоненты для игры"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); ClientSize=new Size(430,150); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=true; StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",9F); status=new Label(); status.SetBounds(20,20,390,48); status.Text="Подготовка компонентов…"; bar=new ProgressBar(); bar.SetBounds(20,76,390,16); button=new Button(); button.SetBounds(315,111,95,27); button.Text="Отмена"; Controls.AddRange(new Control[]{status,bar,button});
        // While work is active, both the button and closing the window request cancellation, and
        // the close itself is refused. Once finished, the button closes the form.
        button.Click+=delegate{ if(!active){Close();return;} cancelled=true;button.Enabled=false;if(actions!=null&&actions.Request!=null)actions.Request.Abort();};FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(active){e.Cancel=true;if(canCancel){cancelled=true;button.Enabled=false;if(actions!=null&&actions.Request!=null)actions.Request.Abort();}}};
        // Work starts on Shown so the window handle exists for BeginInvoke. The final status text
        // distinguishes cancellation, full success and the list of failed names.
        Shown+=delegate{ actions=new ComponentActions(ShowProgress,delegate{return cancelled;});ThreadPool.QueueUserWorkItem(delegate{List<string> failures=ComponentPlan.Run(plan,actions,delegate{return cancelled||actions.Unsettled;});BeginInvoke(new Action(delegate{active=false;button.Text="Закрыть";button.Enabled=true;bar.Style=ProgressBarStyle.Continuous;bar.Value=100;status.Text=cancelled?"Установка компонентов отменена. Лаунчер установлен":(failures.Count==0?"Компоненты установлены":"Не удалось установить: "+string.Join(", ",failures.ToArray())+". Повторить можно в настройках лаунчера");}));});};
    }
    /// <summary>
    /// Called from the worker thread, so every UI change is marshalled through BeginInvoke.
    /// </summary>
    private void ShowProgress(string text,int value,bool cancellable){BeginInvoke(new Action(delegate{status.Text=text;bar.Style=cancellable?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;bar.Value=value;canCancel=cancellable;button.Enabled=cancellable&&!cancelled;}));}
}
internal static class SetupComponents {
    [STAThread]
    private static int Main(string[] args){
        try{
            // Check mode returns 0 on success, the SetupTargetError code on a rejected path, and 5
            // for any other error, including an unparsable or negative size.
            if(args.Length==3&&args[0]=="--check-directory")
            {
                try{SetupSafety.CheckTarget(args[1],long.Parse(args[2]));return 0;}
                catch(SetupTargetError error){return error.Code;}
                catch{return 5;}
            }
            // TLS 1.2 is set before any request is made. After the window closes the result is 0
            // whatever failed.
            List<ComponentPackage> plan=ComponentPlan.Select(args);ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new ComponentWindow(plan));return 0;
        }catch{return 2;}
    }
}
internal static class UiTextNative {
    internal const string pathLinkOrFile = "Путь содержит файловую ссылку или занят файлом";
    internal const string downloading = "Загрузка ";
    internal const string verifying = "Проверка ";
    internal const string installing = "Установка ";
    internal const string windowTitle = "Компоненты для игры";
    internal const string preparing = "Подготовка компонентов…";
    internal const string cancel = "Отмена";
    internal const string close = "Закрыть";
    internal const string cancelled = "Установка компонентов отменена. Лаунчер установлен";
    internal const string installed = "Компоненты установлены";
    internal const string failed = "Не удалось установить: ";
    internal const string retryHint = ". Повторить можно в настройках лаунчера";
}

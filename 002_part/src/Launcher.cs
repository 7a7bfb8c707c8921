/*
 * Parses the launcher switches, then takes a named mutex tied to the data folder and does one of
 * three things: stop the owned server, run diagnostics, or start the Node server and open it in
 * the browser. Ownership of a running server is tracked in instance.json, which holds the pid, the
 * process start ticks, the port, a random instance id and the program root. Owned and Healthy
 * check that record before any reuse or shutdown. Child builds one scrubbed environment that both
 * the runtime checks and the server use. In windowed mode Execute runs on a worker thread and
 * reports progress to StartupView, while with --quiet Progress stays a no-op.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>
/// Marshalled layout for RtlGetVersion; Size must hold the struct's marshalled size before the
/// call, and ServicePack is a fixed 128-character buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
struct VersionInfo { public int Size, Major, Minor, Build, Platform; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ServicePack; }
/// <summary>
/// Filled by CreateProcessW; both handles belong to the caller, and StartServer closes them.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct ProcessInfo { public IntPtr process, thread; public int pid, threadId; }
/// <summary>
/// Only cb is ever set, so every other startup field stays zero and the new process gets default
/// window and standard-handle settings.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct StartupInfo { public int cb; public string reserved, desktop, title; public int x, y, width, height, xChars, yChars, fill, flags; public short show, reservedBytes; public IntPtr reservedData, input, output, error; }
/// <summary>
/// Serialised to instance.json; Started is the process start time in UTC ticks, which lets Owned
/// tell the recorded server apart from a later process that reuses the same pid. A start time read
/// by another process may differ from it by some milliseconds, so Owned accepts up to one second.
/// </summary>
sealed class InstanceState { public int Pid { get; set; } public long Started { get; set; } public int Port { get; set; } public string Id { get; set; } public string Root { get; set; } }

static class Launcher {
    /// <summary>
    /// Kept without a trailing separator, because RunDiagnostics appends exactly one separator for
    /// its path-prefix check.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// Not readonly because --data-root replaces it; LogRoot and StateFile are computed on each
    /// access, so they follow the override.
    /// </summary>
    static string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeChatReceiver");
    static string LogRoot { get { return Path.Combine(DataRoot, "logs"); } }
    static string StateFile { get { return Path.Combine(DataRoot, "instance.json"); } }
    static string Node { get { return Path.Combine(Root, "runtime", "node.exe"); } }
    static string Python { get { return Path.Combine(Root, "runtime", "python", "python.exe"); } }
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// No-op until Main swaps in the window's updater, so quiet runs can call it freely.
    /// </summary>
    static Action<string> Progress = s => { };
    static bool Quiet, NoBrowser, Diagnose, Stop, Data, ForceBrowser;
    static string UpdateJob;
    static string Report;

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)] static extern int RtlGetVersion(ref VersionInfo version);
    [DllImport("kernel32.dll")] static extern bool IsWow64Process2(IntPtr process, out ushort machine, out ushort native);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateProcessW(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// RtlGetVersion's status is ignored; a failed call leaves Major at 0, which CheckPlatform then
    /// rejects.
    /// </summary>
    static VersionInfo SystemVersion() { var v = new VersionInfo(); v.Size = Marshal.SizeOf(v); RtlGetVersion(ref v); return v; }
    [STAThread]
    static int Main(string[] args) {
        try {
            // Switches may come in any order. Value-taking switches consume the next argument
            // through ++i, and a missing value or an unknown switch throws to the outer catch.
            // Quiet is only set once --quiet has been parsed.
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                if (a == "--quiet") Quiet = true;
                else if (a == "--no-browser") NoBrowser = true;
                else if (a == "--open") ForceBrowser = true;
                else if (a == "--diagnose") Diagnose = true;
                else if (a == "--stop") Stop = true;
                else if (a == "--data") Data = true;
                else if (a == "--update-job") { if (++i >= args.Length) throw new Exception("缺少更新任务参数"); UpdateJob = Path.GetFullPath(args[i]); }
                else if (a == "--data-root") { if (++i >= args.Length) throw new Exception("缺少数据目录参数"); DataRoot = Path.GetFullPath(args[i]).TrimEnd(Path.DirectorySeparatorChar); }
                else throw new Exception("未知启动参数：" + a);
            }
            // Creates the data folder and logs folder first, because Report lives there and Child
            // uses LogRoot as the working directory.
            Directory.CreateDirectory(LogRoot);
            Report = Path.Combine(LogRoot, Diagnose ? "diagnostic.txt" : "launcher.log");
            // A crude size cap: once the file is over 1048576 bytes it is emptied, not rotated.
            if (File.Exists(Report) && new FileInfo(Report).Length > 1048576) File.WriteAllText(Report, "");
            // --data only opens the data folder in the shell; it skips the mutex and all checks.
            if (Data) { Shell(DataRoot); return 0; }
            if (Quiet) return Execute();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var view = new StartupView()) {
                // Execute runs on a pool thread, so status text is marshalled to the UI thread
                // with BeginInvoke; updates are dropped once the view is disposed.
                Progress = s => { if (!view.IsDisposed) view.BeginInvoke(new Action(() => view.UpdateStatus(s))); };
                int result = 1;
                // Work starts only after the form is shown. Execute's exit code is stored in
                // result, and Main returns it after Application.Run ends; it stays 1 if Execute
                // never finishes.
                view.Shown += async (o, ea) => { result = await Task.Run(() => Execute()); view.AllowClose = true; view.Close(); };
                Application.Run(view);
                return result;
            }
        } catch (Exception ex) {
            if (!Quiet) MessageBox.Show(ex.Message, "微信接手器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    static int Execute() {
        try {
            // The name is a SHA-256 of the upper-cased DataRoot, so launches that share a data
            // folder are serialised whatever the path casing, while different data folders proceed
            // independently within the session.
            using (var mutex = new Mutex(false, "Local\\WeChatReceiver-" + Hash(DataRoot.ToUpperInvariant()))) {
                bool acquired = false;
                // Waits up to 90 s. AbandonedMutexException still grants ownership after the
                // previous holder died, so it counts as acquired.
                try { acquired = mutex.WaitOne(90000); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new Exception("另一个启动或停止操作仍在进行，请稍后重试。");
                try {
                    // Stopping skips the platform checks, so a server can still be stopped even
                    // when those checks would fail.
                    if (Stop) { StopOwned(); return 0; }
                    CheckPlatform();
                    if (Diagnose) { RunDiagnostics(); if (!Quiet) Shell(Report); return 0; }
                    Start(); return 0;
                } finally { if (acquired) mutex.ReleaseMutex(); }
            }
        } catch (Exception ex) {
            // Every failure ends here with exit code 1; the message shown points at Report, which
            // is the diagnostic file when --diagnose is set.
            Log("ERROR " + ex.Message);
            if (!Quiet) MessageBox.Show(ex.Message + "\n\n诊断记录：\n" + Report + "\n\n可从开始菜单运行“环境诊断”，或重新运行安装包修复程序。", "微信接手器 · 未能完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    static void CheckPlatform() {
        VersionInfo v = SystemVersion();
        // All three conditions must hold: a 64-bit OS, major version 10 or higher, and build 17763
        // or later; otherwise the requirements message is thrown.
        if (!Environment.Is64BitOperatingSystem || v.Major < 10 || v.Build < 17763) throw new Exception("需要 Windows 10 1809 或更新版本 / Windows 11，64 位 Intel 或 AMD 电脑。");
        ushort proc, native;
        // The native machine value must be exactly 34404; anything else, or a failed call, raises
        // the x64-only error.
        if (!IsWow64Process2(Process.GetCurrentProcess().Handle, out proc, out native) || native != 34404) throw new Exception("此安装包仅支持 Intel / AMD x64 电脑；暂不支持 ARM64。");
        // Only existence is checked here; content hashes are verified only by RunDiagnostics.
        string[] required = { Node, Python, Path.Combine(Root, "server.mjs"), Path.Combine(Root, "runtime", "python", "Lib", "sitecustomize.py") };
        foreach (var file in required) if (!File.Exists(file)) throw new Exception("程序文件缺失：" + Path.GetFileName(file) + "。请重新运行离线安装包修复。");
    }
    /// <summary>
    /// Returns 64 uppercase hex characters with the dashes from BitConverter removed.
    /// </summary>
    static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
    /// <summary>
    /// Logging never throws; any write failure is swallowed so that logging cannot mask the real
    /// error.
    /// </summary>
    static void Log(string text) { try { File.AppendAllText(Report, DateTime.Now.ToString("s") + " " + text + Environment.NewLine, new UTF8Encoding(true)); } catch { } }
    static ProcessStartInfo Child(string file, string args) {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = LogRoot, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        var remove = new List<string>();
        // Inherited variables with these prefixes are dropped so user-level settings cannot
        // redirect the bundled runtimes or the server. Keys are collected first because the
        // dictionary cannot be changed while it is being enumerated.
        foreach (string key in psi.EnvironmentVariables.Keys) if (key.StartsWith("PYTHON", StringComparison.OrdinalIgnoreCase) || key.StartsWith("NODE_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("ONECLICK_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("WORKBENCH_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("WECHAT_", StringComparison.OrdinalIgnoreCase) || key == "PUBLIC_BASE_URL") remove.Add(key);
        foreach (string key in remove) psi.EnvironmentVariables.Remove(key);
        // PATH is replaced outright, so children see only the bundled Node folder, the bundled
        // Python folder and System32.
        psi.EnvironmentVariables["PATH"] = Path.GetDirectoryName(Node) + ";" + Path.GetDirectoryName(Python) + ";" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
        psi.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
        psi.EnvironmentVariables["PYTHONUTF8"] = "1";
        psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
        psi.EnvironmentVariables["WORKBENCH_DATA_DIR"] = Path.Combine(DataRoot, "data");
        psi.EnvironmentVariables["WORKBENCH_LOG_DIR"] = LogRoot;
        psi.EnvironmentVariables["WECHAT_PYTHON"] = Python;
        psi.EnvironmentVariables["PORTAL_HOST"] = "127.0.0.1";
        return psi;
    }
    /// <summary>
    /// Escapes embedded quotes with a backslash, so a"b becomes "a\"b".
    /// </summary>
    static string Quote(string text) { return "\"" + text.Replace("\"", "\\\"") + "\""; }
    /// <summary>
    /// Launches through CreateProcessW, passing an explicit Unicode environment block built from
    /// psi. The block is name=value entries sorted case-insensitively, each ending in \0, with an
    /// extra \0 at the end. Flags 0x08000000 | 0x00000400 are CREATE_NO_WINDOW and
    /// CREATE_UNICODE_ENVIRONMENT; the second is required because the block comes from
    /// StringToHGlobalUni. Handles are not inherited, and the executable path is quoted as the
    /// first token of the command line.
    /// </summary>
    static Process StartServer(ProcessStartInfo psi) {
        var names = new List<string>();
        foreach (string key in psi.EnvironmentVariables.Keys) names.Add(key);
        names.Sort(StringComparer.OrdinalIgnoreCase);
        var environment = new StringBuilder();
        foreach (string key in names) environment.Append(key).Append('=').Append(psi.EnvironmentVariables[key]).Append('\0');
        environment.Append('\0');
        IntPtr serialized = Marshal.StringToHGlobalUni(environment.ToString());
        try {
            var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)) };
            ProcessInfo created;
            if (!CreateProcessW(psi.FileName, new StringBuilder(Quote(psi.FileName) + " " + psi.Arguments), IntPtr.Zero, IntPtr.Zero, false, 0x08000000 | 0x00000400, serialized, psi.WorkingDirectory, ref startup, out created)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // Both native handles are closed in every case; the caller gets a managed Process
            // looked up by pid.
            try { return Process.GetProcessById(created.pid); }
            finally { CloseHandle(created.thread); CloseHandle(created.process); }
        } finally { Marshal.FreeHGlobal(serialized); }
    }
    static string CheckProcess(string executable, string args, int timeout) {
        var psi = Child(executable, args); psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        using (var process = Process.Start(psi)) {
            // Both streams are drained asynchronously before waiting, so a child that fills a pipe
            // cannot stall before it exits.
            var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
            // On timeout the child is killed, with kill errors ignored, and the check fails.
            if (!process.WaitForExit(timeout)) { try { process.Kill(); } catch { } throw new Exception(Path.GetFileName(executable) + " 检查超时。请查看环境诊断。"); }
            // Combined stdout and stderr are logged whether or not the exit code is zero.
            Task.WaitAll(output, error); string all = output.Result + error.Result; Log(all.Trim());
            if (process.ExitCode != 0) throw new Exception(Path.GetFileName(executable) + " 环境检查失败（" + process.ExitCode + "）。详见诊断记录。");
            return all;
        }
    }
    static void CheckRuntimes() {
        Progress("正在检查内置运行环境…");
        // The Node check loads node:sqlite and opens an in-memory database, with a 20 s limit. The
        // Python check runs import_check.py in isolated mode (-I) with UTF-8 mode on, with a 90 s
        // limit.
        CheckProcess(Node, "-e \"const {DatabaseSync}=require('node:sqlite'); const d=new DatabaseSync(':memory:'); d.close(); console.log(process.version+' / '+process.arch);\"", 20000);
        CheckProcess(Python, "-I -X utf8 " + Quote(Path.Combine(Root, "wechat-bridge", "import_check.py")), 90000);
    }
    /// <summary>
    /// A missing or unparsable state file yields null, which every caller treats as no instance.
    /// </summary>
    static InstanceState ReadState() { try { return Json.Deserialize<InstanceState>(File.ReadAllText(StateFile)); } catch { return null; } }
    static Process Owned(InstanceState state) {
        // The port must lie between 1024 and 65534 so that port+1 is still valid.
        if (state == null || state.Pid <= 0 || state.Port < 1024 || state.Port > 65534 || String.IsNullOrEmpty(state.Id)) return null;
        try {
            var process = Process.GetProcessById(state.Pid);
            string executable = Path.Combine(state.Root, "runtime", "node.exe");
            // A process counts as owned only if it is still running, its start ticks lie within one
            // second of the recorded ones (Mono estimates them anew in each process), and
            // its main module is node.exe under the recorded root. Any exception, such as the pid
            // being gone or access denied, gives null. The caller disposes the process it
            // receives.
            if (!process.HasExited && Math.Abs(process.StartTime.ToUniversalTime().Ticks - state.Started) < TimeSpan.TicksPerSecond && String.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)) return process;
            process.Dispose();
        } catch { }
        return null;
    }
    static bool Healthy(InstanceState state) {
        // The server counts as healthy only if /api/health returns the recorded instanceId, so
        // another server on the same port does not count. The proxy is bypassed and both timeouts
        // are 1.2 s.
        try { var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + state.Port + "/api/health"); request.Proxy = null; request.Timeout = 1200; request.ReadWriteTimeout = 1200; using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) { var data = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); return data.ContainsKey("instanceId") && (string)data["instanceId"] == state.Id; } }
        catch { return false; }
    }
    /// <summary>
    /// Writes to a .tmp file and then replaces or moves it into place, so readers never see
    /// half-written JSON.
    /// </summary>
    static void WriteState(InstanceState state) { string tmp = StateFile + ".tmp"; File.WriteAllText(tmp, Json.Serialize(state), new UTF8Encoding(false)); if (File.Exists(StateFile)) File.Replace(tmp, StateFile, null); else File.Move(tmp, StateFile); }
    static bool Available(int port) {
        TcpListener web = null, portal = null;
        // Both port and port+1 must bind exclusively on loopback; the listeners are stopped at
        // once, so this only probes.
        try { web = new TcpListener(IPAddress.Loopback, port); web.Server.ExclusiveAddressUse = true; web.Start(); portal = new TcpListener(IPAddress.Loopback, port + 1); portal.Server.ExclusiveAddressUse = true; portal.Start(); return true; }
        catch (SocketException) { return false; }
        finally { if (web != null) web.Stop(); if (portal != null) portal.Stop(); }
    }
    static void Start() {
        CheckUpdateLock(); InstanceState state = ReadState();
        using (Process owned = Owned(state)) {
            if (owned != null) { if (!Healthy(state)) throw new Exception("已有接手器进程正在运行，但尚未响应。请先使用开始菜单中的“停止微信接手器”，检查日志后再启动。"); Open(state.Port); Log("Reused existing instance " + state.Pid); return; }
        }
        CheckRuntimes();
        Progress("正在准备你的工作台…");
        // Tries even ports 3418, 3420 … 3516, each paired with the next odd port; a busy pair is
        // skipped.
        for (int port = 3418; port < 3518; port += 2) {
            if (!Available(port)) continue;
            state = new InstanceState { Port = port, Id = Guid.NewGuid().ToString("N"), Root = Root };
            var psi = Child(Node, Quote(Path.Combine(Root, "runner.mjs")));
            psi.EnvironmentVariables["PORT"] = port.ToString(); psi.EnvironmentVariables["PORTAL_PORT"] = (port + 1).ToString(); psi.EnvironmentVariables["WORKBENCH_INSTANCE_ID"] = state.Id;
            using (var process = StartServer(psi)) {
                // State is written before the health wait so --stop can find a server that is
                // still starting. If the start time cannot be read, that port is abandoned and no
                // state is written.
                state.Pid = process.Id; try { state.Started = process.StartTime.ToUniversalTime().Ticks; } catch { continue; } WriteState(state);
                // Up to 160 polls 250 ms apart, about 40 s plus health-request time.
                for (int i = 0; i < 160; i++) {
                    if (process.HasExited) break;
                    if (Healthy(state)) { Log("Ready pid=" + state.Pid + " port=" + port); Open(port); return; }
                    Thread.Sleep(250);
                }
                // A server that is still alive but unhealthy is left running, and the user is told
                // to stop it.
                if (!process.HasExited) throw new Exception("工作台启动超时。进程已保留，请查看 server.log，使用“停止微信接手器”后再尝试。");
                // If the child exited and the pair is now taken, it likely lost the ports, so the
                // next pair is tried; otherwise the exit code is reported.
                if (!Available(port)) continue;
                throw new Exception("工作台启动失败（退出码 " + process.ExitCode + "）。详细信息见 logs\\server.log。");
            }
        }
        throw new Exception("未找到空闲本地端口（3418–3519）。请关闭占用这些端口的程序后重试。");
    }
    static void CheckUpdateLock() {
        string file = Path.Combine(DataRoot, "update.lock.json");
        // A missing lock means no update is running.
        if (!File.Exists(file)) return;
        var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        bool running = false;
        try { using (var process = Process.GetProcessById(Convert.ToInt32(data["pid"]))) running = !process.HasExited && String.Equals(process.MainModule.FileName, (string)data["executable"], StringComparison.OrdinalIgnoreCase); }
        catch { }
        // A lock whose pid is gone, or belongs to a different executable, is stale and is deleted.
        if (!running) { File.Delete(file); return; }
        // The updater's own launch, identified by a matching --update-job folder, may proceed
        // despite the lock.
        if (UpdateJob != null && String.Equals(UpdateJob, (string)data["jobDir"], StringComparison.OrdinalIgnoreCase)) return;
        throw new Exception("软件正在备份或安装更新，请等待完成后再启动。请勿同时运行旧安装包。");
    }
    /// <summary>
    /// --open forces the browser even with --quiet or --no-browser.
    /// </summary>
    static void Open(int port) { if (ForceBrowser || (!NoBrowser && !Quiet)) { Progress("工作台已就绪，正在打开…"); Shell("http://127.0.0.1:" + port + "/wechat"); } }
    /// <summary>
    /// Opens a URL, folder or file in the shell; on Unix through xdg-open, because Mono's shell
    /// execute does not reach it.
    /// </summary>
    static void Shell(string target) { if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start(new ProcessStartInfo("xdg-open", Quote(target)) { UseShellExecute = false }); else Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
    static void StopOwned() {
        Progress("正在安全停止接手器…"); InstanceState state = ReadState();
        using (Process process = Owned(state)) {
            if (process == null) { Log("No owned instance to stop"); return; }
            // Shutdown is only requested from a healthy owned server; the process is never killed.
            if (!Healthy(state)) throw new Exception("已识别到接手器进程，但健康检查未通过。为保护数据，本次不会强制结束进程；请查看日志后重试。");
            // The Origin header names the server's own loopback origin, and the body is the
            // two-byte JSON "{}".
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + state.Port + "/api/shutdown"); request.Proxy = null; request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 5000; request.Headers["Origin"] = "http://127.0.0.1:" + state.Port; request.ContentLength = 2;
            using (Stream stream = request.GetRequestStream()) { byte[] data = Encoding.UTF8.GetBytes("{}"); stream.Write(data, 0, data.Length); }
            using (request.GetResponse()) { }
            // Polls up to 60 s for the server to exit on its own; WaitForExit does not wait under
            // Mono for a process that is not its own child.
            for (int i = 0; i < 240 && !process.HasExited; i++) Thread.Sleep(250);
            if (!process.HasExited) throw new Exception("接手器仍在等待任务安全结束。请稍后再停止或安装，避免中断业务。");
            Log("Stopped owned instance " + state.Pid);
        }
    }
    static void RunDiagnostics() {
        // Starts a fresh report; every later Log call appends to it.
        File.WriteAllText(Report, "微信接手器 1.0.15 · 安装修订 1.0.15.0\r\n本报告仅在本机生成；不读取聊天记录、API 密钥或账号数据库。\r\n", new UTF8Encoding(true));
        var v = SystemVersion(); Log("Windows " + v.Major + "." + v.Minor + " build " + v.Build + " x64"); Log("Program: " + Root); Log("Data: " + DataRoot);
        Progress("正在校验程序文件…"); string manifest = Path.Combine(Root, "integrity.sha256"); int count = 0;
        // Each manifest line is 64 hex digits, two separator characters, then a path relative to
        // Root. Paths resolving outside Root are rejected, and the first hash mismatch aborts the
        // run.
        foreach (string line in File.ReadAllLines(manifest)) { if (String.IsNullOrWhiteSpace(line)) continue; string relative = line.Substring(66); string full = Path.GetFullPath(Path.Combine(Root, relative)); if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("校验清单路径无效"); using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(full)) { string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); if (!String.Equals(actual, line.Substring(0, 64), StringComparison.OrdinalIgnoreCase)) throw new Exception("程序文件校验失败：" + relative); } count++; }
        // After the hashes pass, the runtime checks run as well, then the report notes whether an
        // owned server is running.
        Log("Integrity OK: " + count + " files"); CheckRuntimes(); using (Process owned = Owned(ReadState())) Log("Owned server running: " + (owned != null)); Log("RESULT PASS — 环境检查通过；未测试微信登录、收发、AI 服务或多账号长期运行。");
    }
}

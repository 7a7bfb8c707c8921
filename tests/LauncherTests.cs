/*
 * Runs the launcher as a child process against a fresh temporary data folder passed through
 * --data-root, so instance.json, the logs and the mutex name differ for each test. Quiet runs put
 * --quiet first and windowed runs leave it out. Assertions read back launcher.log, diagnostic.txt,
 * instance.json and opened.txt, whose path reaches the children through XDG_OPEN_LOG. Dispose
 * kills every server that the log reports as Ready, then deletes the folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// One class, so that the tests run one after another and never share the launcher's ports.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty data root.
    /// </summary>
    readonly string data = Directory.CreateTempSubdirectory("launcher-").FullName;
    readonly Dictionary<string, string> environment = new();
    /// <summary>
    /// Not readonly because ScratchRoot points it at a copy in a scratch program folder.
    /// </summary>
    string launcher = Programs.Launcher;
    /// <summary>
    /// 3418 is the first port Start tries, so a server on a fresh data root with free ports lands
    /// there.
    /// </summary>
    const string Page = "http://127.0.0.1:3418/wechat";
    string Opened => Path.Combine(data, "opened.txt");
    string LogFile => Path.Combine(data, "logs", "launcher.log");
    string Log => File.ReadAllText(LogFile);
    string Report => Path.Combine(data, "logs", "diagnostic.txt");
    string Diagnostic => File.ReadAllText(Report);
    /// <summary>
    /// Parsed anew on each access, so it reflects the latest WriteState; the property names are
    /// InstanceState's own.
    /// </summary>
    JsonElement State => JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "instance.json"))).RootElement;
    int ServerPid => State.GetProperty("Pid").GetInt32();

    public LauncherTests() => environment["XDG_OPEN_LOG"] = Opened;

    /// <summary>
    /// --quiet comes first so that even a parse error exits without a message box; Main accepts
    /// --data-root in any position.
    /// </summary>
    int Launch(params string[] args) => Programs.Run(false, environment, launcher, ["--quiet", .. args, "--data-root", data]);
    int LaunchWindowed(params string[] args) => Programs.Run(true, environment, launcher, [.. args, "--data-root", data]);

    // The targets handed to xdg-open, once the expected one has arrived or 5 s have passed.
    string[] OpenedTargets(string expected)
    {
        // Up to 50 polls 100 ms apart, ending early once the expected line is present.
        for (int i = 0; i < 50 && !(File.Exists(Opened) && File.ReadAllLines(Opened).Contains(expected)); i++) Thread.Sleep(100);
        return File.Exists(Opened) ? File.ReadAllLines(Opened) : [];
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that pid.
    /// </summary>
    static bool Alive(int pid) { try { using var process = Process.GetProcessById(pid); return !process.HasExited; } catch (ArgumentException) { return false; } }

    // A program folder holding the launcher alone; the test adds what it needs.
    string ScratchRoot()
    {
        string root = Directory.CreateDirectory(Path.Combine(data, "root")).FullName;
        // Only the executable and its config are copied, so CheckPlatform finds no runtime files.
        foreach (string name in new[] { "WeChatReceiver.exe", "WeChatReceiver.exe.config" }) File.Copy(Path.Combine(Programs.Folder, name), Path.Combine(root, name));
        launcher = Path.Combine(root, "WeChatReceiver.exe");
        return root;
    }

    public void Dispose()
    {
        // Every server that a test started, also one that a later start left unrecorded.
        foreach (int pid in Regex.Matches(File.Exists(LogFile) ? Log : "", @"Ready pid=(\d+)").Select(ready => int.Parse(ready.Groups[1].Value)))
            if (Alive(pid)) Process.GetProcessById(pid).Kill();
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task QuietStartServesTheRecordedInstance()
    {
        Assert.Equal(0, Launch());
        var state = State;
        Assert.Contains($"Ready pid={state.GetProperty("Pid").GetInt32()} port=3418", Log);
        using var http = new HttpClient();
        Assert.Contains($"\"instanceId\":\"{state.GetProperty("Id").GetString()}\"", await http.GetStringAsync("http://127.0.0.1:3418/api/health"));
    }

    [Fact]
    public void DiagnoseWritesAPassingReport()
    {
        Assert.Equal(0, Launch("--diagnose"));
        Assert.Matches(@"Integrity OK: [1-9]\d* files", Diagnostic);
        Assert.Contains("RESULT PASS", Diagnostic);
    }

    [Fact]
    public void PlatformCheckRefusesOldWindowsArmAndAMissingProgramFile()
    {
        environment["WINDOWS_VERSION"] = "6.1.7601";
        Assert.Equal(1, Launch());
        Assert.Contains("ERROR 需要 Windows 10 1809", Log);
        environment.Remove("WINDOWS_VERSION");
        environment["WINDOWS_MACHINE"] = "0xAA64";
        Assert.Equal(1, Launch());
        Assert.Contains("ERROR 此安装包仅支持 Intel / AMD x64 电脑", Log);
        environment.Remove("WINDOWS_MACHINE");
        // node.exe is first in CheckPlatform's required list, so it is the file named as missing.
        ScratchRoot();
        Assert.Equal(1, Launch());
        Assert.Contains("ERROR 程序文件缺失：node.exe", Log);
    }

    [Fact]
    public void SecondStartReusesTheServerAndOpensItsPage()
    {
        Assert.Equal(0, Launch());
        // The second launch finds the owned, healthy server, and --open overrides --quiet, so only
        // this launch opens the page.
        Assert.Equal(0, Launch("--open"));
        Assert.Contains("Reused existing instance " + ServerPid, Log);
        Assert.Equal([Page], OpenedTargets(Page));
    }

    [Fact]
    public void StopEndsTheOwnedServerOnce()
    {
        Assert.Equal(0, Launch());
        int pid = ServerPid;
        Assert.Equal(0, Launch("--stop"));
        Assert.Contains("Stopped owned instance " + pid, Log);
        Assert.False(Alive(pid));
        // The stopped pid no longer passes Owned, so the second stop logs that nothing is owned
        // and still returns 0.
        Assert.Equal(0, Launch("--stop"));
        Assert.Contains("No owned instance to stop", Log);
    }

    [Fact]
    public void WindowedStartShowsTheViewAndOpensThePage()
    {
        // Without --quiet the StartupView runs Execute, and the page opens because neither Quiet
        // nor NoBrowser is set.
        Assert.Equal(0, LaunchWindowed());
        Assert.Contains("Ready pid=" + ServerPid, Log);
        Assert.Equal([Page], OpenedTargets(Page));
    }

    [Fact]
    public void DataOpensTheDataFolder()
    {
        // --data skips the mutex and the platform checks and only opens the folder.
        Assert.Equal(0, Launch("--data"));
        Assert.Equal([data], OpenedTargets(data));
    }

    [Fact]
    public void WindowedDiagnoseOpensItsReport()
    {
        // Not quiet, so Execute opens the report through Shell after the diagnostics pass.
        Assert.Equal(0, LaunchWindowed("--diagnose"));
        Assert.Equal([Report], OpenedTargets(Report));
        Assert.Contains("RESULT PASS", Diagnostic);
    }

    [Fact]
    public void UnknownSwitchOrMissingValueExitsOne()
    {
        Assert.Equal(1, Programs.Run(false, environment, launcher, "--quiet", "--bogus"));
        Assert.Equal(1, Programs.Run(false, environment, launcher, "--quiet", "--data-root"));
    }

    [Fact]
    public void UpdateLockRefusesALiveUpdateButItsOwnJobAndDropsAStaleOne()
    {
        string node = Path.Combine(Programs.Folder, "runtime", "node.exe"), job = Path.Combine(data, "job"), lockFile = Path.Combine(data, "update.lock.json");
        // A node process that sleeps for 60 s keeps the lock's pid alive with the recorded
        // executable, so CheckUpdateLock treats the update as running.
        using var updater = Process.Start(node, "-e \"setTimeout(() => {}, 60000)\"");
        try
        {
            File.WriteAllText(lockFile, JsonSerializer.Serialize(new { pid = updater.Id, executable = node, jobDir = job }));
            Assert.Equal(1, Launch());
            Assert.Contains("ERROR 软件正在备份或安装更新", Log);
            // A matching --update-job folder lets this launch pass the live lock.
            Assert.Equal(0, Launch("--update-job", job));
            Assert.Contains("Ready pid=", Log);
        }
        finally { updater.Kill(); updater.WaitForExit(); }
        // With the updater gone the lock is stale, so this launch deletes it and reuses the server
        // started above.
        Assert.Equal(0, Launch());
        Assert.False(File.Exists(lockFile));
    }

    [Fact]
    public void OpenOverridesNoBrowser()
    {
        // The windowed run starts the server without a browser; the quiet run with --open reuses
        // it and is the only one to open the page.
        Assert.Equal(0, LaunchWindowed("--no-browser"));
        Assert.Equal(0, Launch("--no-browser", "--open"));
        Assert.Equal([Page], OpenedTargets(Page));
    }

    [Fact]
    public void DiagnoseRejectsAChangedFileAndAPathOutsideTheFolder()
    {
        string root = ScratchRoot(), program = Programs.Folder;
        Directory.CreateDirectory(Path.Combine(root, "runtime", "python", "Lib"));
        // Links satisfy CheckPlatform's existence checks without copying the runtimes.
        foreach (string file in new[] { "runtime/node.exe", "runtime/python/python.exe", "runtime/python/Lib/sitecustomize.py", "server.mjs" }) File.CreateSymbolicLink(Path.Combine(root, file), Path.Combine(program, file));
        // A hash of unrelated text, so the manifest entry for server.mjs fails verification.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("changed")));
        // Two spaces follow the 64 hex digits, so the path starts at character 66.
        File.WriteAllText(Path.Combine(root, "integrity.sha256"), hash + "  server.mjs\n");
        Assert.Equal(1, Launch("--diagnose"));
        Assert.Contains("ERROR 程序文件校验失败：server.mjs", Diagnostic);
        // ../outside resolves above the root, so the prefix check rejects it before any file is
        // opened.
        File.WriteAllText(Path.Combine(root, "integrity.sha256"), hash + "  ../outside\n");
        Assert.Equal(1, Launch("--diagnose"));
        Assert.Contains("ERROR 校验清单路径无效", Diagnostic);
    }
}

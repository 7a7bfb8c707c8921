// Starts the built programs as their users do: under mono, under xvfb-run where a window or a tray
// icon appears, with stubs/bin first on PATH.
using System.Diagnostics;

static class Programs
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public static readonly string Notifier = Path.Combine(Repo, "001_part", "bin", "Debug", "net48", "WeChatNotify.exe");
    public static readonly string Folder = Path.Combine(Repo, "002_part", "bin", "Debug", "net48");
    public static readonly string Launcher = Path.Combine(Folder, "WeChatReceiver.exe");

    /// <summary>
    /// TrimEnd drops the trailing slash so GetDirectoryName gives the parent, e.g. /r/tests/bin/ to
    /// /r/tests; with no build.sh up to the root, the null parent makes Path.Combine throw.
    /// </summary>
    static string FindRepo(string folder) => File.Exists(Path.Combine(folder, "build.sh")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    public static int Run(bool window, IDictionary<string, string> environment, string program, params string[] args)
    {
        var start = new ProcessStartInfo(window ? "xvfb-run" : "mono");
        // With a window this builds xvfb-run -a mono program args, where -a picks a free display;
        // otherwise mono program args.
        foreach (string arg in (window ? new[] { "-a", "mono", program } : new[] { program }).Concat(args)) start.ArgumentList.Add(arg);
        start.Environment["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        // Caller entries come after PATH, so they can replace it.
        foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        // Kills the whole process tree after 60 seconds and throws rather than return an exit
        // code.
        if (!process.WaitForExit(60000)) { process.Kill(true); throw new TimeoutException(program + " did not exit"); }
        return process.ExitCode;
    }
}

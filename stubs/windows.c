/*
 * Stand-in for the Windows host (ntdll.dll and kernel32.dll): the four functions that the launcher
 * imports, with the struct layouts that Launcher.cs declares. It stands for Windows 10.0 build 19045
 * on x64; WINDOWS_VERSION (such as 6.1.7601) and WINDOWS_MACHINE (such as 0xAA64) name another.
 * stubs/layout builds it and maps both DLL names to it in WeChatReceiver.exe.config.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/wait.h>

typedef uint16_t wchar;
typedef struct { int size, major, minor, build, platform; wchar service_pack[128]; } VersionInfo;
typedef struct { void *process, *thread; int pid, thread_id; } ProcessInfo;

int RtlGetVersion(VersionInfo *version) {
    const char *named = getenv("WINDOWS_VERSION");
    version->major = 10; version->minor = 0; version->build = 19045; version->platform = 2;
    if (named) sscanf(named, "%d.%d.%d", &version->major, &version->minor, &version->build);
    return 0;
}

int IsWow64Process2(void *process, uint16_t *machine, uint16_t *native) {
    const char *named = getenv("WINDOWS_MACHINE");
    *machine = 0;
    *native = named ? (uint16_t)strtol(named, NULL, 0) : 0x8664;
    return 1;
}

/* Converts n UTF-16 units, or all up to the terminating 0 when n is negative, to a new UTF-8 string. */
static char *utf8(const wchar *text, long n) {
    if (n < 0) for (n = 0; text[n]; n++) ;
    char *result = malloc(3 * n + 1), *out = result;
    for (long i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

/* Splits a command line by the Windows rules: white space separates, double quotes group, \" is a literal quote. */
static char **split(const wchar *line) {
    long n = 0;
    while (line[n]) n++;
    char **argv = calloc(n / 2 + 2, sizeof *argv);
    wchar *arg = malloc((n + 1) * sizeof *arg);
    for (long i = 0, count = 0;; count++) {
        while (line[i] == ' ' || line[i] == '\t') i++;
        if (!line[i]) break;
        long length = 0;
        for (int quoted = 0; line[i] && (quoted || (line[i] != ' ' && line[i] != '\t')); i++) {
            if (line[i] == '\\' && line[i + 1] == '"') arg[length++] = line[++i];
            else if (line[i] == '"') quoted = !quoted;
            else arg[length++] = line[i];
        }
        argv[count] = utf8(arg, length);
    }
    free(arg);
    return argv;
}

/* Reads a block of name=value entries, each ending in 0, with one more 0 at the end. */
static char **entries(const wchar *block) {
    long count = 0;
    for (const wchar *entry = block; *entry; count++) while (*entry++) ;
    char **envp = calloc(count + 1, sizeof *envp);
    for (long i = 0; i < count; i++) { envp[i] = utf8(block, -1); while (*block++) ; }
    return envp;
}

/*
 * Runs application with the argv of command and the given environment in directory, standard
 * streams on /dev/null and no other descriptor of the caller. A waiting parent of its own, forked
 * between the two, reaps it, so an exited server does not stay a zombie that looks alive.
 * Returns 0 with errno set when the process could not be started.
 */
int CreateProcessW(const wchar *application, wchar *command, void *process_attributes, void *thread_attributes, int inherit_handles, uint32_t flags, const wchar *environment, const wchar *directory, void *startup, ProcessInfo *info) {
    char *path = utf8(application, -1), *folder = directory ? utf8(directory, -1) : NULL, **argv = split(command);
    char **envp = environment ? entries(environment) : environ;
    int report[2], null = open("/dev/null", O_RDWR | O_CLOEXEC);
    if (null < 0 || pipe2(report, O_CLOEXEC)) return 0;
    pid_t middle = fork();
    if (middle == 0) {
        signal(SIGCHLD, SIG_DFL);
        setsid();
        pid_t child = fork();
        if (child == 0) {
            sigset_t none;
            sigemptyset(&none);
            sigprocmask(SIG_SETMASK, &none, NULL);
            dup2(null, 0); dup2(null, 1); dup2(null, 2);
            close_range(3, report[1] - 1, 0);
            close_range(report[1] + 1, ~0U, 0);
            if (!folder || chdir(folder) == 0) execve(path, argv, envp);
            int failure = -errno;
            write(report[1], &failure, sizeof failure);
            _exit(127);
        }
        int value = child > 0 ? child : -errno;
        write(report[1], &value, sizeof value);
        close(report[1]);
        while (child > 0 && waitpid(child, NULL, 0) < 0 && errno == EINTR) ;
        _exit(0);
    }
    int failure = middle < 0 ? errno : 0, value, pid = 0;
    close(report[1]);
    close(null);
    for (ssize_t got; middle > 0 && (got = read(report[0], &value, sizeof value)) != 0;) {
        if (got == sizeof value) { if (value > 0) pid = value; else failure = -value; }
        else if (got < 0 && errno != EINTR) break;
    }
    close(report[0]);
    if (failure || !pid) { errno = failure ? failure : ECHILD; return 0; }
    info->process = info->thread = (void *)(intptr_t)pid;
    info->pid = info->thread_id = pid;
    return 1;
}

int CloseHandle(void *handle) {
    return 1;
}

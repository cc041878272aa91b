/*
 * Runs a JSON-RPC server on standard input and output that turns each tool call into a run of the
 * obrenix command line. It also has one-shot modes that install, register or print the tool list.
 * Main hands the arguments to Run, which either serves or does one setup action. Serve reads one
 * request per line and gives each tools/call its own thread; that thread uses CallTool to build an
 * argument list and RunObrenix to run it. Every thread sends output through Write under one lock.
 * A loopback status socket and a parent watchdog run beside the request loop.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// obrenix-mcp: a Model Context Protocol server that exposes the installed `obrenix`
// command line to any MCP client. It speaks JSON-RPC 2.0 over LF-delimited
// JSON on stdin/stdout (the stdio transport); stderr is for humans.
//
// The ways to use it:
//   obrenix-mcp                                    serve MCP on stdio (what clients run)
//   obrenix-mcp --install-user | --uninstall-user  copy the server to %APPDATA%\OBRENIX\mcp and register it
//                                              from there, or unregister it and remove that copy
//   obrenix-mcp --register | --unregister          add/remove the "obrenix" server in Claude Desktop's
//                                              claude_desktop_config.json and in Claude Code
//                                              (`claude mcp add --scope user`)
//   obrenix-mcp --tools                            print the tool list as JSON and exit
//   obrenix-mcp --version                          print the server's version and exit
//
// The tools wrap OBRENIX's command line one for one, so an assistant can pack
// folders, inspect and extract archives, check the machine's GPU, and list
// the OBRENIX machines on the network - and it can give back: install a licence
// key, sign archives, check an archive's signature and require one,
// send an archive to another machine, and run a receiver.

namespace Obrenix.Mcp;

/// <summary>
/// All state is static and shared by the request loop, the tool-call threads, the stderr readers,
/// the job waiters, the watchdog and the status thread. For that reason each shared collection has
/// its own lock object or is locked on itself.
/// </summary>
static class Program
{
    // ---- status connection: a second socket, for `obrenix status` and the tray -----------------
    //
    // The MCP stdio transport cannot tell anyone else where the server is or what it has done, which
    // is the first thing anyone asks when it does not work. So the server listens on the loopback
    // on the first free port of this list and answers each connection with one line of JSON
    // (StatusJson). Binding the loopback means nothing off the machine can reach it.
    public static readonly int[] StatusPorts = Enumerable.Range(48619, 10).Concat(Enumerable.Range(48640, 20)).ToArray();

    // what the status socket reports
    static string _client = "";
    /// <summary>
    /// Starts as "starting" and becomes "connected" at initialize and again after each finished
    /// tool call. StatusJson reads it under StatusLock.
    /// </summary>
    static string _state = "starting";
    static readonly object StatusLock = new();
    /// <summary>
    /// One text line per finished tool call. StartToolCall keeps only the newest 25 by removing
    /// index 0. Guarded by StatusLock.
    /// </summary>
    static readonly List<string> RecentCalls = new();
    /// <summary>
    /// Counts tool calls whose CallTool returned. A call that threw is not counted.
    /// </summary>
    static int _calls;
    static string _lastTool = "";
    /// <summary>
    /// Set when Serve starts and set again at initialize, so the status socket shows when the
    /// client last connected.
    /// </summary>
    static DateTime _connected;

    // the receiver started by obrenix_receive_start, and its output
    static Process? _receiver;
    /// <summary>
    /// Filled from the receiver's stdout and stderr event threads and cleared at each receiver
    /// start. Every access, including from those event handlers, holds ReceiverLock.
    /// </summary>
    static readonly StringBuilder ReceiverLog = new();
    const int ReceiverLogMaxChars = 65536;   // a chatty receiver (e.g. --extract) should not grow the MCP process without bound
    // guards the receiver process: the tool handler and the client disconnect (parent
    // watchdog / ProcessExit) both read or clear it
    static readonly object ReceiverLock = new();
    /// <summary>
    /// The caller must hold ReceiverLock. Once the text passes the cap, roughly the newest half is
    /// kept, cut at a line start, behind a marker line. The log then grows again from about 32 KB.
    /// </summary>
    static void AppendReceiverLog(string line)
    {
        ReceiverLog.AppendLine(line);
        if (ReceiverLog.Length <= ReceiverLogMaxChars) return;
        // keep the newest lines, bounded
        var all = ReceiverLog.ToString();
        // With the cap at 65536, this looks for the first '\n' at or after index Length - 32768.
        // If the newest half has no newline, cut is -1 and the fallback keeps exactly the last
        // 32768 characters, possibly mid-line.
        var cut = all.IndexOf('\n', all.Length - ReceiverLogMaxChars / 2);
        ReceiverLog.Clear();
        ReceiverLog.Append("(earlier lines dropped)").AppendLine();
        ReceiverLog.Append(cut >= 0 ? all[(cut + 1)..] : all[^(ReceiverLogMaxChars / 2)..]);
    }
    /// <summary>
    /// The path that Obrenix() resolves, kept for the life of the process.
    /// </summary>
    static string? _obrenix;
    /// <summary>
    /// Each tool call runs on its own thread, so these per-thread slots let RunObrenix find the
    /// calling call's reporter and token without threading them through CallTool. A thread that
    /// never set them sees null and a default token that is never cancelled.
    /// </summary>
    [ThreadStatic] static ProgressReporter? _progress;
    [ThreadStatic] static CancellationToken _cancel;

    // Every obrenix this server waits on (stopped when the client goes), and the background jobs (a
    // compress, extract or verify that outlived its call) with their final output, reported by
    // obrenix_activity.
    static readonly HashSet<Process> Running = new();
    /// <summary>
    /// Matches a stderr line that starts with a percentage followed by a size in MB. For example, "
    /// 42.5%  1234.0 MB" captures 42.5 and 1234.0. A captured text such as "1.2.3" fails the later
    /// double parse and is handled like any other line.
    /// </summary>
    static readonly Regex ProgressLine = new(@"^\s*([0-9.]+)%\s+([0-9.]+) MB", RegexOptions.Compiled);
    /// <summary>
    /// One run of obrenix that may become a background job. Id is assigned only when it detaches,
    /// Percent stays -1 until a progress line arrives, Queued holds the text after "queued:" until
    /// progress starts, and Result stays null while it runs. Detached is volatile because the
    /// stderr reader thread reads it.
    /// </summary>
    sealed class Job { public int Id; public string What = ""; public DateTime Started; public double Percent = -1; public string Detail = ""; public volatile bool Detached; public string? Queued; public (int code, string output)? Result; public DateTime Ended; }
    /// <summary>
    /// Guarded by locking the list itself. RunObrenix trims it to 20 entries by dropping the oldest
    /// finished jobs. Running jobs are never dropped, so the list can grow past 20 when more than
    /// 20 are still running.
    /// </summary>
    static readonly List<Job> Jobs = new();
    /// <summary>
    /// Incremented under the Jobs lock before use, so the first detached job is number 1.
    /// </summary>
    static int _nextJob;
    /// <summary>
    /// Negative codes stay clear of obrenix's own exit codes; -1 means start failed, -2 timeout, -3
    /// cancelled. OkText counts this one as success.
    /// </summary>
    const int RunningCode = -4;   // a sentinel: this tool's work carries on in the background (see WaitHelp)
    /// <summary>
    /// The shared description text for every tool's wait_seconds property. WaitMs applies the
    /// default and the limits it describes.
    /// </summary>
    const string WaitHelp = "Seconds to wait for the result before the job carries on in the background (default 50, under the time MCP clients give a call; 0: return at once)";

    // the OBRENIX FIFO Server's status page on this PC, asked directly (no proxy)
    static readonly HttpClient FifoHttp = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };

    // a passed premium check is trusted for a while, so every call does not run obrenix twice
    static DateTime _premiumOkUntil = DateTime.MinValue;
    /// <summary>
    /// Tools named here skip PremiumBlocked in CallTool. Every other name, including an unknown
    /// one, runs the check first, so an unknown name can get the premium message instead of the
    /// unknown-tool error.
    /// </summary>
    static readonly HashSet<string> UngatedTools = new()
    {
        "obrenix_sign", "obrenix_compress", "obrenix_zip", "obrenix_7z", "obrenix_tar", "obrenix_convert", "obrenix_sfx",
        "obrenix_extract", "obrenix_verify", "obrenix_list", "obrenix_license", "obrenix_version", "obrenix_activity",
    };

    // `--register` and `--unregister` add or remove the "obrenix" server in Claude Desktop's user
    // config (%APPDATA%\Claude\claude_desktop_config.json on Windows, ~/.config/Claude elsewhere)
    // and in Claude Code's user config.

    static string UserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRENIX", "mcp");
    // Copies the server's folder to %APPDATA%\OBRENIX\mcp\ and registers it from there, or unregisters
    // it and removes that folder. A file that cannot be replaced because it is in use is renamed to
    // <name>.<date>.old first; the .old files are deleted on the next install. When the server runs
    // out of that very folder, uninstalling renames its files to .old instead, as a running .exe
    // cannot be deleted.
    private static int InstallForUser(bool install)
    {
        // BaseDirectory ends in a separator. Trimming it lets the path compare equal to UserDir,
        // which has no trailing separator.
        var source = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var dir = UserDir;
        // Uninstall: unregister first, then either rename the running copy's files or delete the
        // per-user folder.
        if (!install)
        {
            // Uses the per-user copy when it exists, else this running folder. On removal the
            // folder only shapes the printed command line, since the config entries are removed by
            // name.
            var reg = Register(false, Directory.Exists(dir) ? dir : source);
            // Both paths are made full, stripped of trailing separators and compared
            // case-insensitively. So a path ending in "\mcp\" and one ending in "\MCP" count as
            // the same folder.
            if (Path.GetFullPath(source).TrimEnd('\\', '/').Equals(
                    Path.GetFullPath(dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                // Running out of the folder being removed: unlock our own image so the
                // uninstaller's cleanup can delete it (a running .exe cannot be).
                try
                {
                    // Only top-level files are renamed, each to name.old, replacing any earlier
                    // .old of that name; subfolders are left as they are. The registration result
                    // is returned even when renaming fails.
                    foreach (var f in Directory.GetFiles(dir))
                        if (!f.EndsWith(".old", StringComparison.OrdinalIgnoreCase))
                            File.Move(f, f + ".old", true);
                }
                catch (Exception ex) { LogError("uninstall-user (self): " + ex); }
                Console.WriteLine("Unregistered. " + dir +
                    " is removed by the installer's copy of obrenix-mcp (Program Files) or on uninstall.");
                return reg;
            }
            try
            {
                // A recursive delete. If it throws, the method returns 1 even though unregistering
                // has already happened.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Console.WriteLine("Removed " + dir);
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not remove " + dir + ": " + e.Message);
                LogError("uninstall-user: " + e);
                return 1;
            }
            return reg;
        }
        // Install: when this server already runs from the per-user folder, copying is skipped and
        // only registration is done.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Leftover .old files from earlier installs are deleted from every subfolder.
                // Files that are still locked are skipped quietly and tried again on the next
                // install.
                foreach (var old in Directory.EnumerateFiles(dir, "*.old", SearchOption.AllDirectories))
                {
                    try { File.Delete(old); } catch { }
                }
                // Copies the whole tree and keeps relative paths. For example,
                // source\runtimes\win\lib.dll goes to UserDir\runtimes\win\lib.dll, and its folder
                // is created first.
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(source, file);
                    var to = Path.Combine(dir, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    try
                    {
                        File.Copy(file, to, true);
                    }
                    catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && File.Exists(to))
                    {
                        // The in-use target is moved aside to name.yyyyMMddHHmmss.old and the copy
                        // is retried. The filter only applies when the target exists, so any other
                        // copy failure, or a failed move, reaches the outer catch and stops the
                        // install with 1.
                        File.Move(to, to + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".old");
                        File.Copy(file, to, true);
                    }
                }
                Console.WriteLine("Installed for " + Environment.UserName + ": " + dir);
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not copy the server to " + dir + ": " + e.Message);
                LogError("install-user: " + e);
                return 1;
            }
        }
        // Registers the per-user copy's path, so the clients' command line does not depend on the
        // folder this was run from.
        return Register(true, dir);
    }

    /// <summary>
    /// Adds or removes the "obrenix" entry in two clients' user configurations and returns 0 or 1.
    /// Only a failure with the desktop app's JSON file makes it 1. Problems with the `claude`
    /// command are printed but do not change the result.
    /// </summary>
    private static int Register(bool add, string dir)
    {
        // The executable name is fixed per platform and is not checked for existence here.
        var exe = Path.Combine(dir, OperatingSystem.IsWindows() ? "obrenix-mcp.exe" : "obrenix-mcp");
        // 8.3 form for Claude Code's command line, so a path with spaces needs no quoting
        var commandPath = OperatingSystem.IsWindows() ? ShortPath(exe) : exe;
        var status = 0;
        try
        {
            // The desktop app's config folder: under ApplicationData on Windows, under ~/.config
            // elsewhere.
            var configDir = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "Claude");
            var path = Path.Combine(configDir, "claude_desktop_config.json");

            // On removal, a missing config means there is nothing to remove.
            if (add || File.Exists(path))
            {
                // An existing file whose top level is not an object is replaced by an empty
                // object, while an object keeps its other keys. Malformed JSON throws into the
                // catch, and the file is left unchanged.
                var root = File.Exists(path)
                    ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
                // mcpServers is created when it is missing or is not an object. Other server
                // entries are kept, and the obrenix entry is replaced whole, so any extra fields
                // it had are dropped.
                var servers = root["mcpServers"] as JsonObject ?? new JsonObject();
                if (add)
                    servers["obrenix"] = new JsonObject { ["command"] = exe, ["args"] = new JsonArray() };
                else
                    servers.Remove("obrenix");
                root["mcpServers"] = servers;
                Directory.CreateDirectory(configDir);
                // The folder is created in case only the add path reached here. The file is then
                // rewritten indented, so its original formatting is not preserved.
                File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                Console.WriteLine((add ? "Registered with Claude Desktop: " : "Removed from Claude Desktop: ") + path);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Claude Desktop config not updated: " + e.Message);
            LogError("Claude Desktop config not updated: " + e);
            status++;
        }

        try
        {
            // Always clear first, so a leftover entry pointing at an older path does not stay.
            var removed = ClaudeCode("mcp", "remove", "--scope", "user", "obrenix");
            if (add)
            {
                // Everything after "--" is the server's command, so the short path alone becomes
                // the command, with no arguments.
                var done = ClaudeCode("mcp", "add", "--scope", "user", "obrenix", "--", commandPath);
                // ClaudeCode returns text starting "ok" only when the command exited with code 0.
                Console.WriteLine(done.StartsWith("ok") ? "Registered with Claude Code (user scope)." :
                    "Claude Code not updated (is the 'claude' command installed?): " + done);
            }
            else
            {
                Console.WriteLine(removed.StartsWith("ok") ? "Removed from Claude Code." :
                    "Claude Code: nothing to remove or the 'claude' command is not installed.");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Claude Code not updated: " + e.Message);
            LogError("Claude Code not updated: " + e);
        }

        // Runs even when the add command failed. It repoints entries in the `claude` tool's own
        // file whose command names a file that no longer exists.
        if (add) RepairClaudeCodeEntries(commandPath);
        Console.WriteLine("Other MCP clients: command = " + exe + " (stdio, no arguments).");
        return status == 0 ? 0 : 1;
    }

    // Points every "obrenix" entry in ~/.claude.json (user scope and per project) whose command no
    // longer exists at this server; the file is backed up as .obrenix-backup before it is replaced.
    private static void RepairClaudeCodeEntries(string exe)
    {
        try
        {
            // The file sits in the user's home folder. A missing file, or one whose top level is
            // not an object, ends here without any output.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json");
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
                return;
            var fixedCount = 0;
            // Checks user-scope servers first, then each project's servers. The local function
            // counts its changes in the captured fixedCount.
            fixObrenix(root["mcpServers"] as JsonObject, "at user scope");
            if (root["projects"] is JsonObject projects)
                foreach (var item in projects)
                    fixObrenix((item.Value as JsonObject)?["mcpServers"] as JsonObject, "for project " + item.Key);
            // Nothing is written when no entry needed repair, so a working file is left untouched.
            if (fixedCount > 0)
            {
                // The backup is overwritten on each repair. The new text is written to a separate
                // temporary file, which then replaces the original in one move, so the original is
                // replaced only after the whole new text exists.
                File.Copy(path, path + ".obrenix-backup", true);
                var tmp = path + ".obrenix-tmp";
                File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, path, true);
            }

            // A local function, declared after its first use, which C# allows.
            void fixObrenix(JsonObject? servers, string where)
            {
                if (servers?["obrenix"] is not JsonObject obrenix) return;
                // An entry with no command is left alone. Only a command path that names no
                // existing file is replaced, and args is reset to an empty array because this
                // server takes none.
                var writtenIn = (string?)obrenix["command"];
                if (writtenIn is null || File.Exists(writtenIn)) return;   // still a working command
                obrenix["command"] = exe;
                obrenix["args"] = new JsonArray();
                fixedCount++;
                Console.WriteLine("Claude Code: repaired the obrenix entry " + where + " (it pointed at " + writtenIn + ").");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Claude Code config not repaired: " + e.Message);
            LogError("repair: " + e);
        }
    }

    /// Errors also go to the Windows Application log (source "OBRENIX"), where the full text and
    /// stack trace can be read later.
    static void LogError(string text)
    {
        // EventLog.WriteEntry throws when the "OBRENIX" source is not registered; the error then goes
        // nowhere from here.
        try { if (OperatingSystem.IsWindows()) EventLog.WriteEntry("OBRENIX", "obrenix-mcp: " + text, EventLogEntryType.Error); }
        catch { /* no source: fall back to stderr only */ }
    }

    /// <summary>
    /// Anything thrown out of Run, including from Serve, is logged and ends the process with code
    /// 1. The message goes to stderr, so stdout carries nothing but protocol lines.
    /// </summary>
    static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception e)
        {
            LogError(e.ToString());
            Console.Error.WriteLine("obrenix-mcp: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Only the first argument is looked at, and any others are ignored. No arguments means serve;
    /// an unknown first argument prints usage and returns 2.
    /// </summary>
    static int Run(string[] args)
    {
        if (args.Length == 0) return Serve();
        switch (args[0])
        {
            // Registers the folder this process runs from, unlike --install-user, which copies
            // itself first.
            case "--register": return Register(true, AppContext.BaseDirectory);
            case "--unregister": return Register(false, AppContext.BaseDirectory);
            case "--install-user": return InstallForUser(true);
            case "--uninstall-user": return InstallForUser(false);
            // Prints the same array that tools/list returns, indented.
            case "--tools": Console.WriteLine(ToolList().ToJsonString(new JsonSerializerOptions { WriteIndented = true })); return 0;
            case "--version": Console.WriteLine(Version()); return 0;
            default: Console.Error.WriteLine("usage: obrenix-mcp [--install-user | --uninstall-user | --register | --unregister | --tools | --version]"); return 2;
        }
    }

    static string Version() => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";

    // ---- running obrenix --------------------------------------------------------------------

    /// The obrenix command line: OBRENIX_PATH, then beside or above this server, a development build,
    /// Program Files\OBRENIX, then PATH; the bare name if none of them exists.
    static string Obrenix()
    {
        // Cached after the first call, including the bare-name fallback. An obrenix installed
        // later is therefore not seen until the server restarts.
        if (_obrenix != null) return _obrenix;
        var candidates = new List<string>();
        var fromEnv = Environment.GetEnvironmentVariable("OBRENIX_PATH");
        // OBRENIX_PATH is used only if it names an existing file; otherwise the search goes on.
        if (!string.IsNullOrEmpty(fromEnv)) candidates.Add(fromEnv);
        var dir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var exe = OperatingSystem.IsWindows() ? "obrenix.exe" : "obrenix";
        // The parent of this folder is tried before this folder. With the server in X\mcp,
        // X\obrenix.exe wins over X\mcp\obrenix.exe.
        candidates.Add(Path.Combine(Path.GetDirectoryName(dir) ?? dir, exe));
        candidates.Add(Path.Combine(dir, exe));
        // Goes two levels up, then into x64\Release. For a server in A\B\bin, this tries
        // A\x64\Release\obrenix.exe.
        candidates.Add(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(dir) ?? dir) ?? dir, "x64", "Release", exe));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OBRENIX", exe));
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return _obrenix = candidate;
        // PATH entries are trimmed but not unquoted. An empty entry combines to the bare file
        // name, which File.Exists tests against the current directory.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            var onPath = Path.Combine(folder.Trim(), exe);
            if (File.Exists(onPath)) return _obrenix = onPath;
        }
        // The bare name is left to the OS search when nothing is found; a start failure is then
        // reported by RunObrenix.
        return _obrenix = exe;
    }

    /// Runs obrenix and returns its exit code and combined output. Standard error carries progress,
    /// which goes to the client; its other lines (usage errors) are appended to the output.
    /// With a background name, a run that outlives waitMs (or is cancelled) becomes a job.
    static (int code, string output) RunObrenix(IEnumerable<string> arguments, int timeoutMs = 21_600_000, string? background = null, int waitMs = 0)
    {
        // Both streams are redirected. An event handler collects stdout, while a hand-written
        // thread reads stderr, because progress lines there end in '\r'.
        var info = new ProcessStartInfo(Obrenix()) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList quotes each argument itself, so paths with spaces need no quoting here.
        foreach (var a in arguments) info.ArgumentList.Add(a);
        var sb = new StringBuilder();
        var p = new Process { StartInfo = info };
        // Output lines arrive on a thread-pool thread, so sb is locked both here and in Finish.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        // A failed start (for example, no such file) returns -1 before anything is added to
        // Running.
        try { p.Start(); }
        catch (Exception e) { p.Dispose(); return (-1, "cannot start " + Obrenix() + ": " + e.Message); }
        // Added so KillRunning can stop it when the client goes. It is removed again in the
        // finally block, or when the run detaches.
        lock (Running) Running.Add(p);
        // A Job is built for every run but only joins Jobs if the run detaches. Until then its
        // Percent and Queued fields only feed the STILL RUNNING message.
        var job = new Job { What = background ?? "", Started = DateTime.Now };
        // Read in the finally block to decide who disposes the Process.
        var detached = false;
        try
        {
            p.BeginOutputReadLine();
            var err = new StringBuilder();
            // _progress belongs to the calling thread; the reader thread sees it through this copy,
            // and a detached job reports to nobody
            var callProgress = _progress;
            ProgressReporter? Progress() => job.Detached ? null : callProgress;
            var errReader = new Thread(() =>
            {
                var line = new StringBuilder();
                var buf = new char[4096];
                try
                {
                    int count;
                    // Reads raw chunks of up to 4096 characters. Read returns 0 once obrenix
                    // closes stderr, which ends the loop.
                    while ((count = p.StandardError.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (var i = 0; i < count; i++)
                        {
                            var c = buf[i];
                            // obrenix ends progress lines with '\r' to redraw them, so both '\r' and
                            // '\n' end a line here; ReadLine-style splitting on '\n' alone would
                            // get them late or joined.
                            if (c is '\r' or '\n')
                            {
                                // Each piece is trimmed. Empty pieces, such as the gap between the
                                // '\r' and '\n' of a CRLF, are skipped.
                                var l = line.ToString().Trim();
                                line.Clear();
                                if (l.Length == 0) continue;
                                // A "queued:" line stores the queue text in the job and sends it
                                // to the client as a note rather than as a percentage.
                                if (l.StartsWith("queued:", StringComparison.Ordinal))
                                {
                                    job.Queued = l["queued:".Length..].Trim();
                                    Progress()?.Note("Queued: " + job.Queued);
                                    continue;
                                }
                                // A progress line clears the queue text and records the numbers.
                                // For example, "12.0% 340.5 MB" gives Percent 12, Detail "340.5
                                // MB" and the report text "12.0% (340.5 MB)".
                                var m = ProgressLine.Match(l);
                                if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var pct))
                                {
                                    job.Queued = null;
                                    job.Percent = pct;
                                    job.Detail = m.Groups[2].Value + " MB";
                                    Progress()?.Report(pct, $"{pct:0.0}% ({m.Groups[2].Value} MB)");
                                }
                                else if (!l.Contains('%')) lock (err) err.AppendLine(l);   // usage errors, not the filenames progress lines carry
                            }
                            else line.Append(c);
                        }
                    }
                    // The last line may have no terminator when obrenix exits; it is kept by the same
                    // rule.
                    var tail = line.ToString().Trim();
                    // Uses the same rule as inside the loop: a final line containing '%' is
                    // dropped, and any other line is kept as error text.
                    if (tail.Length > 0 && !tail.Contains('%')) lock (err) err.AppendLine(tail);
                }
                catch { }
            }) { IsBackground = true, Name = "obrenix stderr" };
            errReader.Start();

            // WaitForExit() without a timeout drains both streams first, so the output is complete
            (int code, string output) Finish()
            {
                // Blocks until exit, waits up to 5 s for the stderr reader, then returns stdout
                // followed by the kept stderr lines. It runs either on the calling thread or on a
                // detached job's waiter thread.
                p.WaitForExit();
                errReader.Join(5000);
                string output;
                lock (sb) output = sb.ToString().Trim();
                // Error text follows stdout after a newline, or stands alone when stdout was
                // empty.
                lock (err) { if (err.Length > 0) output = output.Length > 0 ? output + "\n" + err.ToString().Trim() : err.ToString().Trim(); }
                return (p.ExitCode, output);
            }

            // timeoutMs bounds the whole run (6 h by default); waitMs bounds only how long the
            // call waits before detaching. With waitMs 0 and a background name, the run detaches
            // after the first one-second wait in which obrenix has not exited.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var until = DateTime.UtcNow.AddMilliseconds(waitMs);
            // Polls every second so cancellation, the deadline, the wait limit and the heartbeat
            // are all checked while obrenix runs.
            while (!p.WaitForExit(1000))
            {
                // When the call has waited long enough (or the client cancels) and it is a compress,
                // extract or verify, leave the obrenix running as a background job instead of killing it:
                // the assistant would otherwise cancel obrenix and start again, repeating the work.
                if (background != null && (_cancel.IsCancellationRequested || DateTime.UtcNow >= until))
                {
                    // The job gets its id and joins the list under the Jobs lock. detached is set
                    // so the finally block leaves the Process to the waiter.
                    lock (Jobs) { job.Id = ++_nextJob; job.Detached = detached = true; Jobs.Add(job);
                        while (Jobs.Count > 20) { var i = Jobs.FindIndex(x => x.Result != null); if (i < 0) break; Jobs.RemoveAt(i); } }
                    // Taken out of Running, so a client disconnect or KillRunning does not stop a
                    // detached job.
                    lock (Running) Running.Remove(p);
                    // From here this waiter thread owns the Process: it stores the result in the
                    // job under the Jobs lock and disposes the Process.
                    new Thread(() =>
                    {
                        try
                        {
                            var result = Finish();
                            lock (Jobs) { job.Result = result; job.Ended = DateTime.Now; }
                        }
                        finally { p.Dispose(); }
                    }) { IsBackground = true, Name = "obrenix job " + job.Id }.Start();
                    // For example, job 3 at 41.2% answers "... as OBRENIX job 3 (41.2% done)";
                    // before any progress line it shows the queue text or "starting". RunningCode
                    // makes OkText report this as success.
                    return (RunningCode, "STILL RUNNING: " + background +
                        $" carries on in the background as OBRENIX job {job.Id} " +
                        $"({(job.Percent >= 0 ? $"{job.Percent:0.0}% done" : job.Queued != null ? "queued: " + job.Queued : "starting")}). " +
                        "It is not finished: call obrenix_activity to follow its progress and get its result before reporting it.");
                }
                // Without a background name, a cancel kills the whole process tree and returns -3.
                // With one, the check above has already detached instead.
                if (_cancel.IsCancellationRequested) { try { p.Kill(true); } catch { } return (-3, "cancelled by the client; obrenix was stopped"); }
                // Past the deadline the tree is killed and -2 returned. The deadline is only
                // checked between one-second waits, so it can be overshot by about a second.
                if (DateTime.UtcNow > deadline) { try { p.Kill(true); } catch { } return (-2, "obrenix did not finish in time and was stopped"); }
                Progress()?.Heartbeat();   // a quiet run still shows the client it is alive
            }
            // A normal exit within both limits: collect the output on this thread.
            return Finish();
        }
        finally
        {
            // A background job owns the Process (its waiter disposes it).
            if (!detached)
            {
                lock (Running) Running.Remove(p);
                p.Dispose();
            }
        }
    }


    /// The background jobs started through this connector, for obrenix_activity: running ones with
    /// their progress, finished ones with their result.
    static string JobsReport()
    {
        // Formats durations: 45 s stays "45 s", 125 s becomes "2 min 5 s", and 3725 s becomes "1 h
        // 2 min".
        string Dur(TimeSpan t) => t.TotalSeconds < 60 ? $"{t.TotalSeconds:0} s" : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min {t.Seconds} s" : $"{(int)t.TotalHours} h {t.Minutes} min";
        var sb = new StringBuilder();
        lock (Jobs)
        {
            // Returns an empty string when no run ever detached, so Activity adds nothing visible
            // after TrimEnd.
            if (Jobs.Count == 0) return "";
            sb.AppendLine("Background jobs started through this connector:");
            foreach (var j in Jobs)
            {
                if (j.Result == null)
                    sb.AppendLine($"- job {j.Id}: {j.What}: RUNNING for {Dur(DateTime.Now - j.Started)}, " +
                        (j.Percent >= 0 ? $"{j.Percent:0.0}% ({j.Detail})" : j.Queued != null ? $"queued: {j.Queued}" : "starting"));
                else
                {
                    // OkText decides FINISHED or FAILED, so exit code 3 counts as finished and
                    // carries its PARTIAL note.
                    var (ok, text) = OkText(j.Result.Value);
                    sb.AppendLine($"- job {j.Id}: {j.What}: {(ok ? "FINISHED" : "FAILED")} at {j.Ended:HH:mm:ss} after {Dur(j.Ended - j.Started)} (exit code {j.Result.Value.code}):");
                    // Each output line of a finished job is indented four spaces under its job
                    // line.
                    foreach (var l in text.Split('\n')) sb.AppendLine("    " + l.TrimEnd());
                }
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The text is the output if there is any, else "ok" for code 0, else a generic message.
    /// Success means 0, 3 or RunningCode. For example, code 2 with no output gives (false, "obrenix
    /// exited with code 2").
    /// </summary>
    static (bool ok, string text) OkText((int code, string output) r)
    {
        var text = r.output.Length > 0 ? r.output : r.code == 0 ? "ok" : $"obrenix exited with code {r.code}";
        // 3 means done, but some files could not be read (locked or unreadable) and are listed:
        // not a failure, but the assistant has to say so.
        if (r.code == 3)
            text = "PARTIAL: the archive was written but some files could not be opened (locked or unreadable) and were left out; they are listed below. Say so when reporting the result.\n" + text;
        return (r.code == RunningCode || r.code == 0 || r.code == 3, text);
    }

    /// <summary>
    /// Kills each waited process tree and ignores failures, such as a process that has already
    /// exited. Entries stay in the set, because each RunObrenix removes its own.
    /// </summary>
    static void KillRunning() { lock (Running) foreach (var p in Running) { try { p.Kill(true); } catch { } } }

    // ---- tools --------------------------------------------------------------------------

    static JsonArray ToolList()
    {
        // Schema helpers for string, integer, boolean and string-array properties.
        JsonObject S(string d) => new() { ["type"] = "string", ["description"] = d };
        JsonObject I(string d) => new() { ["type"] = "integer", ["description"] = d };
        JsonObject B(string d) => new() { ["type"] = "boolean", ["description"] = d };
        JsonObject A(string d) => new() { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = d };

        // Each name here must match a case in CallTool, and the ungated ones must match
        // UngatedTools. The descriptions tell the client's model how each tool behaves, including
        // the STILL RUNNING answer that RunObrenix gives.
        return new JsonArray
        {
            Tool("obrenix_version", "Version of the installed OBRENIX command line.", new JsonObject()),
            Tool("obrenix_activity", "How busy OBRENIX is on this PC: the jobs running (with progress) and the jobs queued behind them, from the OBRENIX FIFO Server, and the background jobs started through this connector (a compress, extract or verify that outlived its call) with their progress or final result. Every OBRENIX job waits its turn for the processor, each disk and the network, so starting several at once only queues them; check this before starting more.", new JsonObject()),
            Tool("obrenix_compress", "Compress files and folders into an .obrenix archive (obrenix c). Settings come from the user's profile unless level/threads are given. Waits its turn in the OBRENIX FIFO queue when other OBRENIX jobs are using the processor or the same disks (see obrenix_activity). If it is still running after wait_seconds it carries on as a background job and the call answers STILL RUNNING; follow it with obrenix_activity.",
                new JsonObject
                {
                    ["archive"] = S("Path of the .obrenix to create"),
                    ["inputs"] = A("Files and folders to include"),
                    ["level"] = I("0 store .. 9 small, 10 ultra (smallest, several times slower); omit to use the profile"),
                    ["threads"] = I("Compression workers (omit for all)"),
                    ["overwrite"] = B("Replace an existing archive at that path (default false: the call fails if it exists)"),
                    ["no_gpu"] = B("Do not use the GPU"),
                    ["resilient"] = B("Keep a second copy of the archive's index, and code each chunk on its own, so damage stays local (about 5 % larger; default false)"),
                    ["sign"] = S("Sign the archive with one of the user's signing keys: its name, or \"default\" for their only key (obrenix key list shows them). Keys locked with a passphrase cannot be used here."),
                    ["wait_seconds"] = I(WaitHelp),
                }, "archive", "inputs"),
            Tool("obrenix_zip", "Write a standard .zip of files and folders (obrenix zip) for people without OBRENIX: any computer opens it (Windows Explorer, macOS, unzip). Deflate on all cores; larger and slower than an .obrenix. If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["zip"] = S("Path of the .zip to create"),
                    ["inputs"] = A("Files and folders to include"),
                    ["level"] = I("Deflate level 0 (store) .. 9 (smallest); default 6"),
                    ["threads"] = I("Threads (omit for all)"),
                    ["overwrite"] = B("Replace an existing zip at that path (default false: the call fails if it exists)"),
                    ["wait_seconds"] = I(WaitHelp),
                }, "zip", "inputs"),
            Tool("obrenix_7z", "Write a standard .7z of files and folders (obrenix 7z) for people who use 7-Zip, NanaZip, p7zip or Windows 11's built-in 7z support. LZMA2 on all cores; smaller than a zip, slower than an .obrenix. If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["archive"] = S("Path of the .7z to create"),
                    ["inputs"] = A("Files and folders to include"),
                    ["level"] = I("0 (store) .. 9 (smallest), like 7-Zip; default 5"),
                    ["threads"] = I("Threads (omit for all)"),
                    ["overwrite"] = B("Replace an existing .7z at that path (default false: the call fails if it exists)"),
                    ["wait_seconds"] = I(WaitHelp),
                }, "archive", "inputs"),
            Tool("obrenix_tar", "Write a tarball of files and folders (obrenix tar) for Linux and macOS users: the name says the compression (.tar.gz / .tgz gzip, .tar.xz xz, .tar.bz2 bzip2, .tar none), compressed on all cores; GNU tar, bsdtar (Windows' own tar, macOS), 7-Zip and file-roller open it. If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["archive"] = S("Path of the tarball to create, ending in .tar.gz, .tgz, .tar.xz, .tar.bz2 or .tar"),
                    ["inputs"] = A("Files and folders to include"),
                    ["level"] = I("gzip 1..9 (default 6), xz 0..9 (default 6), bzip2 1..9 (default 9)"),
                    ["threads"] = I("Threads (omit for all)"),
                    ["overwrite"] = B("Replace an existing file at that path (default false: the call fails if it exists)"),
                    ["wait_seconds"] = I(WaitHelp),
                }, "archive", "inputs"),
            Tool("obrenix_convert", "Convert a .zip, .7z or tarball (.tar, .tar.gz / .tgz, .tar.xz, .tar.bz2) to an .obrenix archive (obrenix convert): unpacked into a temporary folder beside the new archive (that drive needs room for the files), then compressed with the user's profile settings unless level is given; the original is kept. Encrypted (password-protected) files are refused, and so are methods other than stored, Deflate and Deflate64 (zip) or LZMA, LZMA2, PPMd, Deflate, Deflate64, BCJ, BCJ2 and stored (7z). Tarballs: symbolic links, devices and GNU sparse files are not carried over. It also converts the other way: source a .obrenix and archive a path ending in .zip, .7z, .tar.gz, .tar.xz, .tar.bz2 or .tar writes that format for people without OBRENIX (a signed archive's signature is checked first, but the new file cannot carry it: the output then says so, tell the user). If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["source"] = S("The .zip, .7z or tar file (or a .obrenix to turn into a zip, 7z or tarball)"),
                    ["archive"] = S("Path of the .obrenix to create (omit: the source's name with .obrenix, beside it); for a .obrenix source, the .zip, .7z or .tar.gz / .tar.xz to create (required)"),
                    ["level"] = I("0 store .. 9 small, 10 ultra; omit to use the profile"),
                    ["overwrite"] = B("Replace an existing .obrenix at that path"),
                    ["wait_seconds"] = I(WaitHelp),
                }, "source"),
            Tool("obrenix_sfx", "Make a self-extracting program for people without OBRENIX: an .obrenix archive inside a small program that unpacks itself on every core (Windows: double-click the .exe; Linux: ./name.run). Either compress files and folders straight into it (inputs; obrenix c --sfx, the user's profile settings unless level is given) or wrap an existing .obrenix (archive; obrenix sfx). It is not code-signed, so Windows may warn about an unknown publisher; over 4 GB it cannot be signed later. If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["program"] = S("Path of the program to create (.exe on Windows, .run on Linux); omit with archive for its name beside it"),
                    ["inputs"] = A("Files and folders to compress into it (or give archive instead)"),
                    ["archive"] = S("An existing .obrenix to wrap instead of inputs"),
                    ["level"] = I("0 store .. 9 small, 10 ultra (inputs only); omit to use the profile"),
                    ["overwrite"] = B("Replace an existing program at that path"),
                    ["wait_seconds"] = I(WaitHelp),
                }),
            Tool("obrenix_extract", "Extract an .obrenix archive into a folder (obrenix x). Existing files are not replaced unless overwrite is true. It also extracts a zip, 7z or tarball (.tar, .tar.gz / .tgz, .tar.xz, .tar.bz2; a .gz, .xz or .bz2 of one plain file gives that file) straight into the folder; those carry no signature, so require_signer refuses them. A signed archive's signature is checked before anything is written and an invalid one stops the extraction; the result has a 'signature:' line (signed by a trusted name, signed by an unknown signer, not signed, or SIGNATURE INVALID). Damaged data does not stop it: every undamaged file is extracted, each damaged one is listed on a 'damaged:' line and not written, and the call reports an error. If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["archive"] = S("The .obrenix file (or a zip, 7z or tarball)"),
                    ["out_dir"] = S("Folder to extract into (created if missing)"),
                    ["overwrite"] = B("Replace existing files"),
                    ["threads"] = I("Decode threads (omit for all)"),
                    ["require_signer"] = S("Refuse the archive unless it is signed by this signer: a name on the user's trusted list, a key fingerprint, or an MCZPK1- public key"),
                    ["wait_seconds"] = I(WaitHelp),
                }, "archive", "out_dir"),
            Tool("obrenix_verify", "Verify an archive: decode everything and check every checksum without writing (obrenix t), and its signature when it is signed (the 'signature:' line). If it is still running after wait_seconds it carries on as a background job (see obrenix_activity).",
                new JsonObject
                {
                    ["archive"] = S("The .obrenix file"),
                    ["require_signer"] = S("Refuse the archive unless it is signed by this signer: a name on the user's trusted list, a key fingerprint, or an MCZPK1- public key"),
                    ["wait_seconds"] = I(WaitHelp),
                }, "archive"),
            Tool("obrenix_sign", "Sign an existing .obrenix archive with one of the user's signing keys (obrenix sign), or sign it again with another. Self-extracting files are signed by signing their .obrenix before making them.",
                new JsonObject
                {
                    ["archive"] = S("The .obrenix file"),
                    ["key"] = S("Name of the user's signing key; omit for their only key. Keys locked with a passphrase cannot be used here."),
                }, "archive"),
            Tool("obrenix_list", "List the files in an archive with sizes (obrenix l), with a 'signature:' line saying who signed it (the file list is checked; obrenix_verify checks the data). With match, returns only the paths that match a wildcard pattern.",
                new JsonObject
                {
                    ["archive"] = S("The .obrenix file"),
                    ["match"] = S("Optional wildcard: * any run of characters, ? one character, case ignored. Without a / it matches the file name in any folder (\"*.uasset\"); with a / it matches the whole path (\"*/Maps/*.umap\")"),
                }, "archive"),
            Tool("obrenix_profile", "Show or change the user's profile (obrenix profile): action list | new | use | delete | role | probe | set | reset.",
                new JsonObject
                {
                    ["action"] = S("list, new, use, delete, role, probe, set, reset"),
                    ["name"] = S("Profile name (new/use/delete), role backup|fast|share (role), path (probe), or setting name (set): level, threads, pack-avg, gpu-scan, gpu-codec, gpu-only, dedupe, workspace"),
                    ["value"] = S("Value for set"),
                }),
            Tool("obrenix_peers", "List other OBRENIX machines on the local network (UDP discovery, about 1.5 s).", new JsonObject()),
            Tool("obrenix_send", "Compress a folder (or take an existing .obrenix) and send it to another OBRENIX machine that is accepting transfers (obrenix send). It lands in that machine's no-PIN folder without asking, or with an obrenix receive there, which asks first unless started with --yes.",
                new JsonObject
                {
                    ["machine"] = S("Machine name from obrenix_peers, or an IPv4 address"),
                    ["source"] = S("Folder to compress and send, or an existing .obrenix"),
                }, "machine", "source"),
            Tool("obrenix_receive_start", "Start accepting archives from other OBRENIX machines into a folder (obrenix receive). Runs until obrenix_receive_stop; offers are accepted automatically.",
                new JsonObject
                {
                    ["target_dir"] = S("Folder for received archives"),
                    ["extract"] = B("Also extract each verified archive there"),
                }, "target_dir"),
            Tool("obrenix_receive_status", "Log of the receiver started with obrenix_receive_start.", new JsonObject()),
            Tool("obrenix_receive_stop", "Stop the receiver started with obrenix_receive_start.", new JsonObject()),
            Tool("obrenix_gpu", "Which GPU backend OBRENIX would use on this machine (obrenix gpu).", new JsonObject()),
            Tool("obrenix_license", "Licence state and this PC's Machine ID (obrenix license); pass key to install a licence key.",
                new JsonObject
                {
                    ["key"] = S("Licence key text or key file to install (omit to show the state)"),
                }),
            Tool("obrenix_selftest", "Run OBRENIX's built-in self-test (about a minute).", new JsonObject()),
            Tool("obrenix_cmp", "Compare two folders byte for byte (obrenix cmp).",
                new JsonObject
                {
                    ["dir_a"] = S("First folder"),
                    ["dir_b"] = S("Second folder"),
                }, "dir_a", "dir_b"),
            Tool("obrenix_gentest", "Write a mixed test corpus of the given size into an empty folder (obrenix gentest).",
                new JsonObject
                {
                    ["dir"] = S("New or empty folder"),
                    ["gigabytes"] = new JsonObject { ["type"] = "number", ["description"] = "Size in GB" },
                    ["seed"] = I("Random seed"),
                }, "dir", "gigabytes"),
            Tool("obrenix_bench", "Benchmark compression of files at the given levels (obrenix bench).",
                new JsonObject
                {
                    ["work_dir"] = S("Folder for the benchmark's own files"),
                    ["files"] = A("Files to benchmark"),
                    ["levels"] = S("Comma-separated levels, e.g. 1,5,9"),
                    ["no_baseline"] = B("Skip the Windows compression API baseline"),
                }, "work_dir", "files"),
        };
    }

    /// One entry of the tool list: its name, description and input schema.
    internal static JsonObject Tool(string name, string description, JsonObject props,
        params string[] required)
    {
        // props becomes the schema's properties object. A JsonNode can have only one parent, so
        // each call needs its own freshly built props.
        var schema = new JsonObject { ["type"] = "object", ["properties"] = props };
        if (required.Length > 0)
            schema["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        return new JsonObject { ["name"] = name, ["description"] = description, ["inputSchema"] = schema };
    }

    /// What obrenix_activity reports: the OBRENIX FIFO Server's queue on this PC and the background jobs
    /// this connector started.
    static (bool ok, string text) Activity()
    {
        // Bytes to text: 2147483648 gives "2.0 GB", and 52428800 gives "50 MB".
        static string Size(double bytes) => bytes >= 1073741824d ? $"{bytes / 1073741824d:0.0} GB" : $"{bytes / 1048576d:0} MB";
        // Seconds to text: 3725 gives "1 h 2 min", and 125 gives "2 min 5 s".
        static string Dur(double sec) => sec < 60 ? $"{sec:0} s" : sec < 3600 ? $"{(int)(sec / 60)} min {(int)sec % 60} s" : $"{(int)(sec / 3600)} h {(int)(sec / 60) % 60} min";
        // Describes who owns a job: app and pid, plus ", user" when a user name is present.
        static string Who(JsonNode? j)
        {
            var user = j?["user"]?.ToString();
            return $"{j?["app"]} {j?["pid"]}{(!string.IsNullOrEmpty(user) ? ", " + user : "")}";
        }

        JsonObject? status;
        try
        {
            // Waits synchronously on the async request from the tool-call thread. A refused
            // connection, the 3 s timeout or unparsable text goes to the catch.
            status = JsonNode.Parse(FifoHttp.GetStringAsync("http://127.0.0.1:48631/api/status").GetAwaiter().GetResult()) as JsonObject;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is JsonException)
        {
            // A local queue server that does not answer is still a successful call, and the
            // background jobs are listed after the notice.
            return (true, ("The OBRENIX FIFO Server is not running on this PC, so OBRENIX jobs are not queued: several started at once share the processor and disks and each runs slower. It is part of the OBRENIX installer (component \"OBRENIX FIFO Server\").\n" + JobsReport()).TrimEnd());
        }
        // The answer parsed but was not a JSON object.
        if (status == null) return (false, "unexpected answer from the OBRENIX FIFO Server");

        var running = status["running"] as JsonArray ?? new JsonArray();
        var queued = status["queued"] as JsonArray ?? new JsonArray();
        var sb = new StringBuilder();
        sb.AppendLine(running.Count + queued.Count == 0 ? "OBRENIX is idle: no jobs running or queued." : $"OBRENIX is busy: {running.Count} running, {queued.Count} queued.");
        // The notice is added only when allowed is explicitly false. A missing premium block, or
        // allowed true, adds nothing.
        if (status["premium"]?["allowed"]?.GetValue<bool>() == false)
            sb.AppendLine($"Jobs are not being queued: {status["premium"]?["message"]} (premium key: {status["premium"]?["buyUrl"]})");
        foreach (var job in running)
        {
            // Missing numbers count as 0. For example, done 5 GB of total 20 GB gives "25.0%, 5.0
            // GB of 20.0 GB", and total 0 gives "starting".
            var done = job?["done"]?.GetValue<double>() ?? 0;
            var total = job?["total"]?.GetValue<double>() ?? 0;
            var rate = job?["rate"]?.GetValue<double>() ?? 0;
            var phase = job?["phase"]?.ToString();
            var phaseText = !string.IsNullOrEmpty(phase) ? " (" + phase + ")" : "";
            var progress = total > 0 ? $"{100 * done / total:0.0}%, {Size(done)} of {Size(total)}" : "starting";
            sb.AppendLine($"- running: {job?["verb"]} {job?["target"]}{phaseText} [{Who(job)}]: {progress}{(rate > 0 ? ", " + Size(rate) + "/s" : "")}, for {Dur(job?["runSeconds"]?.GetValue<double>() ?? 0)}");
        }
        foreach (var job in queued)
        {
            var line = $"- queued #{job?["place"]}: {job?["verb"]} {job?["target"]} [{Who(job)}], waiting {Dur(job?["waitedSeconds"]?.GetValue<double>() ?? 0)}";
            var waitingFor = job?["waitingFor"]?.ToString();
            sb.AppendLine(line + (!string.IsNullOrEmpty(waitingFor) ? " for " + waitingFor : ""));
        }
        // Counts the processes array, with "program" in the singular for exactly one.
        var programs = (status["processes"] as JsonArray)?.Count ?? 0;
        sb.AppendLine($"{programs} OBRENIX program{(programs == 1 ? "" : "s")} running. Job page: http://127.0.0.1:48631/");
        sb.AppendLine(JobsReport());
        return (true, sb.ToString().TrimEnd());
    }

    /// Null when the tools past the free set may run; otherwise the message to show.
    static string? PremiumBlocked()
    {
        // A passed check is cached for 10 minutes. A failed check is not cached, so each gated
        // call runs it again until it passes.
        if (DateTime.UtcNow < _premiumOkUntil) return null;
        // Has a 30 s limit and no background name. A slow check is therefore killed, and its "did
        // not finish in time" text becomes the block message.
        var (code, output) = RunObrenix(new[] { "premium", "--check", "mcp" }, 30000);
        if (code == 0)
        {
            _premiumOkUntil = DateTime.UtcNow.AddMinutes(10);
            return null;
        }
        // obrenix's own message is preferred; the fixed text is used only when it printed nothing.
        return output.Trim().Length > 0 ? output.Trim() : "The MCP server needs a premium key after the free trial: https://vendor.example/premium";
    }

    /// <summary>
    /// A string value comes back as is. Any other JSON value comes back as its JSON text with
    /// quotes trimmed, so 5 gives "5" and true gives "true".
    /// </summary>
    static string? Str(JsonObject? a, string k)
    {
        var node = a?[k];
        if (node == null) return null;
        return node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node.ToJsonString().Trim('"');
    }

    /// <summary>
    /// Only a real JSON true counts; the string "true" gives false.
    /// </summary>
    static bool Flag(JsonObject? a, string k) =>
        a?[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// sign may arrive as a string or a boolean. Since Str turns true into "true", both true and
    /// "default" mean --sign, while false or an empty value adds nothing.
    /// </summary>
    static void AddSign(JsonObject? a, List<string> args)
    {
        var sign = Str(a, "sign");
        if (string.IsNullOrEmpty(sign) || sign == "false") return;
        // "default" or "true" asks obrenix for the user's only key; any other value is a key name
        // passed to --key.
        if (sign is "default" or "true")
        {
            args.Add("--sign");
            return;
        }
        args.Add("--key");
        args.Add(sign);
    }

    /// <summary>
    /// An empty or missing require_signer adds nothing, so any signature state is accepted.
    /// </summary>
    static void AddRequireSigner(JsonObject? a, List<string> args)
    {
        var signer = Str(a, "require_signer");
        if (!string.IsNullOrEmpty(signer))
        {
            args.Add("--require-signer");
            args.Add(signer);
        }
    }

    /// An integer argument, or null when it is missing or not an integer.
    static int? Int(JsonObject? a, string k) =>
        a?[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;

    /// How long a call waits for obrenix before the job carries on in the background: wait_seconds,
    /// 50 by default, at most 6 h.
    static int WaitMs(JsonObject? a) => Math.Clamp(Int(a, "wait_seconds") ?? 50, 0, 21600) * 1000;

    /// <summary>
    /// Turns a tool name and its arguments into an obrenix command line and runs it, returning
    /// success and text. A missing required argument or an unknown name throws ArgumentException,
    /// which StartToolCall turns into a JSON-RPC error.
    /// </summary>
    static (bool ok, string text) CallTool(string name, JsonObject? args)
    {
        // Goes through Str, so a non-string value is accepted as its JSON text.
        string Req(string key) => Str(args, key) ?? throw new ArgumentException("'" + key + "' is required");

        // Adds each array item's text and skips null items. A value that is not an array adds
        // nothing.
        void AddInputs(List<string> list, string key)
        {
            if (args?[key] is JsonArray items)
                foreach (var item in items)
                    if (item != null) list.Add(item.ToString());
        }

        // Only an integer JSON value adds the option. A string "5" or a number 5.5 is skipped
        // without an error.
        void AddInt(List<string> list, string key, string option)
        {
            if (Int(args, key) is int value)
            {
                list.Add(option);
                list.Add(value.ToString());
            }
        }

        // The premium check comes before any argument is read, so a blocked call returns its
        // message even when its arguments are wrong.
        if (!UngatedTools.Contains(name))
        {
            var blocked = PremiumBlocked();
            if (blocked != null) return (false, blocked);
        }

        List<string> list;
        switch (name)
        {
            case "obrenix_version":
                return OkText(RunObrenix(new[] { "version" }));
            case "obrenix_activity":
                return Activity();
            case "obrenix_compress":
                list = new List<string> { "c", Req("archive") };
                AddInputs(list, "inputs");
                // The list starts with the verb and the archive, so fewer than 3 entries means no
                // input was added.
                if (list.Count < 3) throw new ArgumentException("'inputs' needs at least one file or folder");
                AddInt(list, "level", "-l");
                AddInt(list, "threads", "-t");
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                if (Flag(args, "no_gpu")) list.Add("--no-gpu");
                if (Flag(args, "resilient")) list.Add("--resilient");
                AddSign(args, list);
                // The background name labels the job in the STILL RUNNING answer and in
                // JobsReport.
                return OkText(RunObrenix(list, 21_600_000, "compress to " + Req("archive"), WaitMs(args)));
            case "obrenix_zip":
                list = new List<string> { "zip", Req("zip") };
                AddInputs(list, "inputs");
                if (list.Count < 3) throw new ArgumentException("'inputs' needs at least one file or folder");
                AddInt(list, "level", "-l");
                AddInt(list, "threads", "-t");
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                return OkText(RunObrenix(list, 21_600_000, "zip to " + Req("zip"), WaitMs(args)));
            case "obrenix_7z":
                list = new List<string> { "7z", Req("archive") };
                AddInputs(list, "inputs");
                if (list.Count < 3) throw new ArgumentException("'inputs' needs at least one file or folder");
                AddInt(list, "level", "-l");
                AddInt(list, "threads", "-t");
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                return OkText(RunObrenix(list, 21_600_000, "7z to " + Req("archive"), WaitMs(args)));
            case "obrenix_tar":
                list = new List<string> { "tar", Req("archive") };
                AddInputs(list, "inputs");
                if (list.Count < 3) throw new ArgumentException("'inputs' needs at least one file or folder");
                AddInt(list, "level", "-l");
                AddInt(list, "threads", "-t");
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                return OkText(RunObrenix(list, 21_600_000, "tar to " + Req("archive"), WaitMs(args)));
            case "obrenix_convert":
            {
                list = new List<string> { "convert", Req("source") };
                // The target is optional. Without it, obrenix picks the name itself, as the tool's
                // schema describes.
                var target = Str(args, "archive");
                if (!string.IsNullOrEmpty(target)) list.Add(target);
                AddInt(list, "level", "-l");
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                return OkText(RunObrenix(list, 21_600_000, "convert " + Req("source"), WaitMs(args)));
            }
            case "obrenix_sfx":
            {
                var program = Str(args, "program");
                var archive = Str(args, "archive");
                // With archive, this wraps it (sfx archive [program]). Without archive, it
                // compresses inputs into program with --sfx, and program is then required.
                if (!string.IsNullOrEmpty(archive))
                {
                    list = new List<string> { "sfx", archive };
                    if (!string.IsNullOrEmpty(program)) list.Add(program);
                }
                else
                {
                    if (string.IsNullOrEmpty(program)) throw new ArgumentException("'program' is required with inputs");
                    list = new List<string> { "c", program };
                    AddInputs(list, "inputs");
                    if (list.Count < 3) throw new ArgumentException("give 'inputs' (files and folders to compress) or 'archive' (an .obrenix to wrap)");
                    list.Add("--sfx");
                    AddInt(list, "level", "-l");
                }
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                // The job is labelled with program, or with archive when program is null.
                return OkText(RunObrenix(list, 21_600_000, "self-extracting program " + (program ?? Str(args, "archive")), WaitMs(args)));
            }
            case "obrenix_extract":
                // Options follow the two positional arguments.
                list = new List<string> { "x", Req("archive"), Req("out_dir") };
                if (Flag(args, "overwrite")) list.Add("--overwrite");
                AddRequireSigner(args, list);
                AddInt(list, "threads", "-t");
                return OkText(RunObrenix(list, 21_600_000, "extract " + Req("archive") + " to " + Req("out_dir"), WaitMs(args)));
            case "obrenix_verify":
                list = new List<string> { "t", Req("archive") };
                AddRequireSigner(args, list);
                return OkText(RunObrenix(list, 21_600_000, "verify " + Req("archive"), WaitMs(args)));
            case "obrenix_sign":
            {
                list = new List<string> { "sign", Req("archive") };
                var key = Str(args, "key");
                if (!string.IsNullOrEmpty(key))
                {
                    list.Add("--key");
                    list.Add(key);
                }
                // sign, list, profile and the other short tools use the defaults: a 6 h limit and
                // no background name. They never detach, and a cancel kills them.
                return OkText(RunObrenix(list));
            }
            case "obrenix_list":
            {
                list = new List<string> { "l", Req("archive") };
                var match = Str(args, "match");
                if (!string.IsNullOrEmpty(match))
                {
                    list.Add("--match");
                    list.Add(match);
                }
                return OkText(RunObrenix(list));
            }
            case "obrenix_profile":
            {
                // A missing action means list, which sends a bare "profile". new, use, delete,
                // role, probe and set require name, and set also requires value; reset and any
                // other action pass on without a name.
                var action = Str(args, "action") ?? "list";
                list = new List<string> { "profile" };
                if (action != "list") list.Add(action);
                if (action is "new" or "use" or "delete" or "role" or "probe" or "set") list.Add(Req("name"));
                if (action == "set") list.Add(Req("value"));
                return OkText(RunObrenix(list));
            }
            case "obrenix_peers":
                // Discovery is short, so a 30 s limit is enough.
                return OkText(RunObrenix(new[] { "peers" }, 30000));
            case "obrenix_send":
                return OkText(RunObrenix(new[] { "send", Req("machine"), Req("source") }));
            case "obrenix_receive_start":
                // The running check and the start both happen under ReceiverLock, so two calls
                // cannot start two receivers.
                lock (ReceiverLock)
                {
                    if (_receiver != null && !_receiver.HasExited)
                        return (false, "a receiver is already running; stop it first");
                    var info = new ProcessStartInfo(Obrenix()) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                    info.ArgumentList.Add("receive");
                    info.ArgumentList.Add(Req("target_dir"));
                    // --yes is always passed, so the receiver accepts offers without asking.
                    info.ArgumentList.Add("--yes");
                    if (Flag(args, "extract")) info.ArgumentList.Add("--extract");
                    // Cleared so the status shows only this receiver's lines.
                    ReceiverLog.Clear();
                    _receiver = new Process { StartInfo = info };
                    _receiver.OutputDataReceived += (_, e) => { if (e.Data != null) lock (ReceiverLock) AppendReceiverLog(e.Data); };
                    // Stderr lines containing '%' are progress and are left out of the log.
                    _receiver.ErrorDataReceived += (_, e) => { if (e.Data != null && !e.Data.Contains('%')) lock (ReceiverLock) AppendReceiverLog(e.Data.Trim()); };
                    // A receiver that cannot start is not kept, so later calls find none.
                    try { _receiver.Start(); } catch { _receiver = null; throw; }
                    _receiver.BeginOutputReadLine();
                    _receiver.BeginErrorReadLine();
                }
                // The half-second pause lets a receiver that fails at once exit, so the reply can
                // say it did not start and show its output.
                Thread.Sleep(500);
                lock (ReceiverLock)
                {
                    var alive = _receiver != null && !_receiver.HasExited;
                    return (alive, alive ? "receiver started (offers are accepted automatically)\n" + ReceiverLog : "receiver did not start:\n" + ReceiverLog);
                }
            // A receiver that has stopped keeps its log until the next start, so this still shows
            // what it printed.
            case "obrenix_receive_status":
                lock (ReceiverLock)
                    return (true, _receiver == null ? "no receiver has been started" : (_receiver.HasExited ? "receiver stopped\n" : "receiver running\n") + ReceiverLog);
            case "obrenix_receive_stop":
                lock (ReceiverLock)
                {
                    // After the kill, the process stays in _receiver, so a later status reports it
                    // as stopped and shows its log.
                    if (_receiver == null || _receiver.HasExited) return (true, "no receiver running");
                    try { _receiver.Kill(true); } catch { }
                    return (true, "receiver stopped\n" + ReceiverLog);
                }
            case "obrenix_gpu":
                return OkText(RunObrenix(new[] { "gpu" }, 60000));
            case "obrenix_license":
            {
                var key = Str(args, "key");
                // A 60 s limit, with the key text or key file passed as one argument.
                return OkText(RunObrenix(!string.IsNullOrEmpty(key) ? new[] { "license", key } : new[] { "license" }, 60000));
            }
            case "obrenix_selftest":
                return OkText(RunObrenix(new[] { "selftest" }));
            case "obrenix_cmp":
                return OkText(RunObrenix(new[] { "cmp", Req("dir_a"), Req("dir_b") }));
            case "obrenix_gentest":
            {
                // The raw JSON text is passed so a fractional size such as 0.5 reaches obrenix
                // unchanged.
                var gigabytes = args?["gigabytes"]?.ToJsonString() ?? throw new ArgumentException("'gigabytes' is required");
                // The arguments go in this order: folder, size, then the optional seed.
                list = new List<string> { "gentest", Req("dir"), gigabytes };
                if (Int(args, "seed") is int seed) list.Add(seed.ToString());
                return OkText(RunObrenix(list));
            }
            case "obrenix_bench":
            {
                // files are added through AddInputs; levels is passed as a single comma-separated
                // -l value.
                list = new List<string> { "bench", Req("work_dir") };
                AddInputs(list, "files");
                var levels = Str(args, "levels");
                if (!string.IsNullOrEmpty(levels))
                {
                    list.Add("-l");
                    list.Add(levels);
                }
                if (Flag(args, "no_baseline")) list.Add("--no-baseline");
                return OkText(RunObrenix(list));
            }
            default:
                // Unknown names throw, and the caller answers with error -32602.
                throw new ArgumentException("unknown tool '" + name + "'");
        }
    }

    // ---- transport ----------------------------------------------------------------------

    static StreamWriter? _out;
    static readonly object OutLock = new();

    /// <summary>
    /// Serializes first, then writes under OutLock, so lines from the request loop, call threads
    /// and progress notifications never interleave. AutoFlush sends each line at once, and write
    /// errors are swallowed.
    /// </summary>
    static void Write(JsonObject message)
    {
        var line = message.ToJsonString();
        lock (OutLock)
        {
            try { _out?.WriteLine(line); } catch { }
        }
    }

    // one in-flight request per id, so a `notifications/cancelled` can reach the handler;
    // RunObrenix polls the token while obrenix runs
    static readonly Dictionary<string, CancellationTokenSource> Calls = new();
    /// <summary>
    /// Provides the word that starts each progress message; tools not listed here use their own
    /// name.
    /// </summary>
    static readonly Dictionary<string, string> ProgressVerb = new()
    {
        ["obrenix_verify"] = "verifying", ["obrenix_extract"] = "extracting", ["obrenix_compress"] = "compressing",
        ["obrenix_zip"] = "zipping", ["obrenix_7z"] = "packing 7z", ["obrenix_tar"] = "packing a tarball",
        ["obrenix_convert"] = "converting", ["obrenix_sfx"] = "building a self-extracting program",
        ["obrenix_send"] = "sending", ["obrenix_selftest"] = "self-test", ["obrenix_cmp"] = "comparing",
        ["obrenix_gentest"] = "writing test data", ["obrenix_bench"] = "benchmarking",
    };

    // ---- JSON-RPC -----------------------------------------------------------------------

    static int Serve()
    {
        // Both directions use UTF-8 without a BOM, so the first line sent carries no byte-order
        // mark.
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        _connected = DateTime.Now;
        // The watchdog starts before the read loop, so a server whose parent is already gone exits
        // before serving.
        StartParentWatchdog();
        StartStatusSocket();
        // ProcessExit also runs on Environment.Exit from the watchdog, so the waited obrenix processes
        // stop however the server ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            KillRunning();
            lock (ReceiverLock) try { _receiver?.Kill(true); } catch { }
        };

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            // Blank lines are skipped. Unparsable lines and values that are not objects are
            // dropped without a reply.
            if (line.Trim().Length == 0) continue;
            JsonNode? node;
            try { node = JsonNode.Parse(line); }
            catch { continue; }
            if (node is not JsonObject message) continue;

            // id stays a JsonNode, so numeric and string ids are echoed back in their own form.
            var id = message["id"];
            var method = message["method"]?.ToString() ?? "";
            var prms = message["params"] as JsonObject;
            JsonObject? response = null;
            try
            {
                switch (method)
                {
                    case "initialize":
                        // With client name n and version v this gives "n v". With no clientInfo it
                        // gives "client " with a trailing space.
                        _client = (prms?["clientInfo"]?["name"]?.ToString() ?? "client") + " " + prms?["clientInfo"]?["version"]?.ToString();
                        _connected = DateTime.Now;
                        lock (StatusLock) _state = "connected";
                        // Echoes the protocol version the client asks for, with a fixed default
                        // when none is given, and offers only the tools capability.
                        response = Result(id, new JsonObject
                        {
                            ["protocolVersion"] = prms?["protocolVersion"]?.ToString() ?? "2025-06-18",
                            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                            ["serverInfo"] = new JsonObject { ["name"] = "obrenix", ["version"] = Version() },
                            ["instructions"] = "OBRENIX archiver. Paths are on this machine. obrenix_compress refuses to replace an existing archive unless overwrite is true; obrenix_extract refuses to replace existing files unless overwrite is true. obrenix_send needs the receiving OBRENIX to be accepting and its user to agree.",
                        });
                        break;
                    case "notifications/initialized":
                        break;
                    case "notifications/cancelled":
                        // Keys are the id's JSON text, the same form StartToolCall stores, so
                        // numeric 7 and string "7" are different keys.
                        var requestId = prms?["requestId"]?.ToJsonString() ?? "";
                        lock (Calls)
                            if (Calls.TryGetValue(requestId, out var cts)) cts.Cancel();
                        break;
                    case "ping":
                        response = Result(id, new JsonObject());
                        break;
                    case "tools/list":
                        response = Result(id, new JsonObject { ["tools"] = ToolList() });
                        break;
                    case "tools/call":
                        // Returns at once; the call's own thread writes the reply later. The loop
                        // therefore keeps reading cancellations and other requests while a tool
                        // runs.
                        StartToolCall(id, prms);
                        break;
                    default:
                        // Notifications (no id) with unknown methods get no reply.
                        if (id != null) response = Error(id, -32601, "method not found: " + method);
                        break;
                }
            }
            catch (Exception e)
            {
                LogError($"{method}: {e}");
                // Requests that fail here get error -32602; notifications are only logged.
                if (id != null) response = Error(id, -32602, e.Message);
            }
            if (response != null) Write(response);
        }

        // Stdin closing means the client is gone, so every waited obrenix and the receiver are
        // stopped; detached jobs are not in Running and go on.
        KillRunning();
        lock (ReceiverLock) try { _receiver?.Kill(true); } catch { }
        return 0;
    }

    static void StartToolCall(JsonNode? id, JsonObject? prms)
    {
        var name = prms?["name"]?.ToString() ?? "";
        var args = prms?["arguments"] as JsonObject;
        // Progress is sent only when the client put a progressToken in _meta.
        var token = prms?["_meta"]?["progressToken"];
        var key = id?.ToJsonString() ?? "";
        var cts = new CancellationTokenSource();
        // Registered before the thread starts, so a cancellation that arrives right away still
        // finds it.
        lock (Calls) Calls[key] = cts;
        new Thread(() =>
        {
            var start = DateTime.Now;
            JsonObject response;
            try
            {
                // Set on the new thread because both are thread-static, and RunObrenix reads them
                // from there.
                _cancel = cts.Token;
                if (token != null)
                {
                    _progress = new ProgressReporter(token, ProgressVerb.GetValueOrDefault(name, name));
                    // Sends progress 0 with "<verb>: started" before obrenix is run.
                    _progress.Start();
                }
                var (ok, text) = CallTool(name, args);
                // what the status socket reports
                lock (StatusLock)
                {
                    _calls++;
                    _lastTool = name;
                    _state = "connected";
                    // For example: "hh:mm:ss  obrenix_list  ok  0.3 s  <first useful line>", with
                    // Summary shortening the result.
                    RecentCalls.Add($"{start:HH:mm:ss}  {name}  {(ok ? "ok" : "error")}  {(DateTime.Now - start).TotalSeconds:0.0} s  {Summary(text)}");
                    if (RecentCalls.Count > 25) RecentCalls.RemoveAt(0);
                }
                response = Result(id, new JsonObject
                {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                    ["isError"] = !ok
                });
            }
            catch (Exception e)
            {
                LogError($"tools/call {name}: {e}");
                response = Error(id, -32602, e.Message);
            }
            finally
            {
                lock (Calls) Calls.Remove(key);
            }
            // A cancelled call sends no reply at all. This includes a run that detached as a job
            // on cancel, so its STILL RUNNING text is not sent either.
            if (!cts.IsCancellationRequested) Write(response);
        }) { IsBackground = true, Name = "obrenix-mcp " + name }.Start();
    }

    /// The first line of a tool's result that says something about it.
    static string Summary(string text)
    {
        // Skips blank lines and lines starting "profile:". A 120-character line is cut to 90
        // characters plus "...".
        var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(
            l => l.Length > 0 && !l.StartsWith("profile:")) ?? "";
        return line.Length > 90 ? line[..90] + "..." : line;
    }

    /// <summary>
    /// The id is cloned because the original node still belongs to the request object, and a node
    /// can have only one parent.
    /// </summary>
    static JsonObject Result(JsonNode? id, JsonNode result)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result };

    static JsonObject Error(JsonNode? id, int code, string message)
        => new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        };

    // ---- parent watchdog ------------------------------------------------------------------

    static int _parentPid;
    static string _parentName = "";

    static void StartParentWatchdog()
    {
        int ppid;
        try { ppid = ParentProcessId(); }
        catch (Exception e) { LogError("parent lookup: " + e.Message); return; }
        // 0 means the parent could not be found, so no watchdog runs.
        if (ppid <= 0) return;

        // recycled-PID guard: remember the parent's start time the instant we take its id, and
        // compare it again each poll, so a reused id that belongs to a different process does not
        // keep this server alive after its own client is gone. If the parent was already gone (or
        // started after us, so the id was reused), exit at once.
        DateTime? parentStart = null;
        // Reads the parent's name and start time once. A parent that started after this server
        // must be another process with a reused id, so the server exits.
        try { using var parent = Process.GetProcessById(ppid); _parentName = parent.ProcessName;
            try { parentStart = parent.StartTime; } catch { }
            if (parentStart != null && parentStart.Value > Process.GetCurrentProcess().StartTime) { Finish(); return; } }
        catch (ArgumentException) { Finish(); return; }
        _parentPid = ppid;

        new Thread(() =>
        {
            while (true)
            {
                // Polls every 2 seconds.
                Thread.Sleep(2000);
                try
                {
                    using var parent = Process.GetProcessById(ppid);
                    if (parent.HasExited) break;
                    if (parentStart != null)
                        try { if (parent.StartTime != parentStart.Value) break; } catch { }
                }
                catch (ArgumentException) { break; }
                catch { }
            }
            // Any exit from the loop ends the process. Other errors, such as a denied read of the
            // parent, are ignored, and polling continues.
            Finish();
        })
        { IsBackground = true, Name = "obrenix-mcp parent watchdog" }.Start();

        // the running obrenix are stopped by the ProcessExit handler
        static void Finish()
        {
            // Environment.Exit raises ProcessExit, whose handler stops the waited obrenix; the
            // receiver is killed here too.
            lock (ReceiverLock) try { _receiver?.Kill(true); } catch { }
            // Exit code 0. The ProcessExit handler set in Serve stops the waited obrenix
            // processes.
            Environment.Exit(0);
        }
    }

    static int ParentProcessId()
    {
        int pid = Environment.ProcessId;
        if (OperatingSystem.IsWindows())
        {
            // Takes a snapshot of all processes; -1 is the Win32 invalid-handle value.
            var snap = CreateToolhelp32Snapshot(0x2 /*TH32CS_SNAPPROCESS*/, 0);
            if (snap == new IntPtr(-1)) return 0;
            try
            {
                var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
                // dwSize must be set before the first call. The walk stops at this process's id
                // and returns its parent's id, or 0 if it is not found.
                for (var ok = Process32FirstW(snap, ref entry); ok; ok = Process32NextW(snap, ref entry))
                    if ((int)entry.th32ProcessID == pid) return (int)entry.th32ParentProcessID;
                return 0;
            }
            finally { CloseHandle(snap); }
        }
        // Linux: the PPid field of /proc/self/stat, robust to spaces in the comm field
        var stat = File.ReadAllText("/proc/self/stat");
        // For "1234 (my prog) S 567 ...", the text after the last ')' plus one space is "S 567
        // ...", and field 1 of that is "567".
        return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);   // in /proc/self/stat, the field after the state that follows comm is PPid
    }

    // ---- status socket --------------------------------------------------------------------

    static System.Net.Sockets.TcpListener? _status;

    static void StartStatusSocket()
    {
        // Tries each port in order and stops after the first successful bind. If every port is
        // taken, there is no status socket and no thread.
        foreach (var p in StatusPorts)
        {
            if (_status != null) break;
            try
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p);
                l.Start();
                _status = l;
            }
            catch { }
        }
        if (_status == null) return;
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var client = _status.AcceptTcpClient();
                    // Two-second timeouts stop a client that sends nothing from holding the single
                    // accept thread for long.
                    client.ReceiveTimeout = client.SendTimeout = 2000;
                    using var stream = client.GetStream();
                    // answer whatever was asked: the whole service is this one document
                    using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
                    // Reads one line, or waits for the timeout, and ignores its content.
                    try { reader.ReadLine(); } catch (IOException) { }
                    using var w = new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                    w.WriteLine(StatusJson().ToJsonString());
                }
                catch
                {
                    if (_status == null) break;
                }
            }
        }) { IsBackground = true, Name = "obrenix-mcp status" }.Start();
    }

    /// <summary>
    /// Built under StatusLock, so the call count, the last tool and the recent list agree with each
    /// other. Obrenix() may search the disk on the first request.
    /// </summary>
    static JsonObject StatusJson()
    {
        lock (StatusLock)
        {
            return new JsonObject
            {
                ["pid"] = Environment.ProcessId,
                ["state"] = _state,
                ["client"] = _client,
                ["server_version"] = Version(),
                ["parent_pid"] = _parentPid,
                ["parent_name"] = _parentName,
                ["connected_at"] = _connected.ToString("yyyy-MM-dd HH:mm:ss"),
                ["now"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["calls"] = _calls,
                ["last_tool"] = _lastTool,
                ["obrenix"] = Obrenix(),
                ["recent"] = new JsonArray(RecentCalls.Select(x => (JsonNode)x).ToArray())
            };
        }
    }

    // ---- Claude Code and Windows helpers ---------------------------------------------------

    /// Runs the `claude` command line through cmd.exe on Windows or /bin/sh elsewhere and returns
    /// "ok: " or "failed: " followed by its output.
    internal static string ClaudeCode(params string[] claudeArgs)
    {
        // Runs the `claude` command through a shell on both platforms, so the shell's own command
        // search finds it.
        var shell = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh";
        var start = new ProcessStartInfo(shell) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        if (OperatingSystem.IsWindows())
        {
            start.ArgumentList.Add("/c");
            start.ArgumentList.Add("claude");
            foreach (var a in claudeArgs) start.ArgumentList.Add(a);
        }
        else
        {
            start.ArgumentList.Add("-c");
            // Each argument is single-quoted for sh, with an embedded ' written as '\''. For
            // example, it's becomes 'it'\''s'.
            start.ArgumentList.Add("claude " + string.Join(' ', claudeArgs.Select(x => "'" + x.Replace("'", "'\\''") + "'")));
        }
        using var p = Process.Start(start);
        // Process.Start returned no process object.
        if (p == null) return "could not start";
        // Standard error is read alongside standard output, and both before WaitForExit, so the
        // process cannot block on a full pipe.
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + error.Result;
        // Waits up to 30 s after both streams have closed. The prefix is "ok: " only for exit code
        // 0.
        p.WaitForExit(30000);
        return (p.ExitCode == 0 ? "ok: " : "failed: ") + output.Trim();
    }

    static string ShortPath(string path)
    {
        // 8.3 short name; falls back to the long path when there is none or it still has a space
        try
        {
            var buffer = new StringBuilder(1024);
            // When the buffer is too small, length is the size needed, so only a result shorter
            // than the buffer is used. A missing file gives 0 and keeps the long path.
            var length = GetShortPathNameW(path, buffer, (uint)buffer.Capacity);
            if (length > 0 && length < buffer.Capacity && !buffer.ToString().Contains(' ')) return buffer.ToString();
        }
        catch { }
        return path;
    }

    /// <summary>
    /// Fields follow the Win32 PROCESSENTRY32W layout in order. th32DefaultHeapID is pointer-sized,
    /// and Marshal.SizeOf gives the size that dwSize needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// A fixed 260-character name buffer, matching the Win32 structure.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Process32FirstW(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Process32NextW(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferSize);

    // ---- progress notifications -----------------------------------------------------------

    /// Sends notifications/progress for one tool call: a percentage that falls back starts a new
    /// phase (obrenix reports each pass from 0), at most one update a second, and a heartbeat every
    /// 10 s while nothing else is said.
    sealed class ProgressReporter
    {
        readonly JsonNode _token;
        readonly string _what;
        /// <summary>
        /// The number of passes seen so far; each pass adds 100 to the value sent.
        /// </summary>
        int _phase;
        readonly object _lock = new();
        /// <summary>
        /// The last raw percentage from obrenix, or -1 before any.
        /// </summary>
        double _lastRaw = -1;
        /// <summary>
        /// The last value sent, which never decreases.
        /// </summary>
        double _lastSent = -1;
        DateTime _lastAt = DateTime.MinValue;
        string _lastMessage = "";

        public ProgressReporter(JsonNode token, string what)
        {
            _token = token;
            _what = what;
        }

        public void Start()
        {
            // Opens with progress 0 so the client sees the call has started before obrenix prints
            // anything.
            lock (_lock) Send(0, _what + ": started");
        }

        public void Report(double pct, string detail)
        {
            lock (_lock)
            {
                // A drop of more than half a point means obrenix started its next pass from 0; each
                // phase adds 100, so progress sent to the client never goes backwards. Example: 98
                // then 3 gives phase 1, value 103.
                if (pct + 0.5 < _lastRaw) _phase++;
                _lastRaw = pct;
                // For example, 40% in the third pass (phase 2) is sent as 240.
                var value = _phase * 100 + pct;
                // A value that does not move forward is dropped, so a repeated percentage sends
                // nothing.
                if (value <= _lastSent) return;
                // At most one update a second, but a rise to 100% always goes through.
                if ((DateTime.UtcNow - _lastAt).TotalSeconds < 1 && pct < 100) return;
                Send(value, _what + ": " + detail);
            }
        }

        public void Note(string message)
        {
            // Moves the value up by 0.01, so the client sees activity while progress still never
            // goes backwards. Notes are not rate-limited.
            lock (_lock) Send(Math.Max(_lastSent, 0) + 0.01, _what + ": " + message);
        }

        public void Heartbeat()
        {
            lock (_lock)
            {
                // Sends only after 10 s with no message, and repeats the last message so the text
                // shown stays the same.
                if ((DateTime.UtcNow - _lastAt).TotalSeconds < 10) return;
                Send(Math.Max(_lastSent, 0) + 0.01, _lastMessage.Length > 0 ? _lastMessage : _what + ": working");
            }
        }

        /// <summary>
        /// Callers hold _lock, so the last-sent fields and the message order stay consistent.
        /// </summary>
        void Send(double value, string message)
        {
            _lastSent = value;
            _lastAt = DateTime.UtcNow;
            _lastMessage = message;
            var prms = new JsonObject { ["progressToken"] = _token.DeepClone(), ["progress"] = Math.Round(value, 2), ["message"] = message };
            // total is sent only in the first pass. After a second pass starts, the value can
            // exceed 100, so no total is sent.
            if (_phase == 0) prms["total"] = 100;
            // Goes through Write, so notifications share the stdout lock with replies.
            Write(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/progress", ["params"] = prms });
        }
    }
}

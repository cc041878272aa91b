/*
 * Installs or removes the Windows service by running icacls and sc.exe as child processes. Install
 * creates the folder, grants access, removes any existing service, creates it, then sets the
 * description and restart policy and starts it. Uninstall stops the service, waits for its process
 * to go, then deletes it. Every tool call goes through Run, which collects the tool's output and
 * returns its exit code.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Obrenix.Fifo;

/// <summary>
/// --install / --uninstall: registers obrenix-fifo as an automatic LocalService with
/// <c>sc.exe</c>.  The data folder is created here, with write access for <c>*S-1-5-19</c> — the
/// well-known LocalService SID, so the grant doesn't depend on the local language.
/// </summary>
static class ServiceSetup
{
  private const String LocalServiceSid = "*S-1-5-19";

  /// <summary>
  /// Returns 1 off Windows or when the folder cannot be created, and sc create's exit code if
  /// creation fails; after that, failures are only printed and the result is 0.
  /// </summary>
  public static int Install(String dataFolder)
  {
    if (!OperatingSystem.IsWindows())
    { Console.Error.WriteLine("--install is for Windows; on Linux use the systemd unit (installer/linux/obrenix-fifo.service)."); return 1; }
    String exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
    try { Directory.CreateDirectory(dataFolder); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    { Console.Error.WriteLine("cannot create " + dataFolder + ": " + e.Message); return 1; }
    // The icacls result is not checked; (OI)(CI) passes the grant on to files and subfolders, and
    // M gives modify rights.
    Run("icacls", dataFolder, "/grant", LocalServiceSid + ":(OI)(CI)M");
    if (Run("sc.exe", "query", Program.ServiceName) == 0) Uninstall();     // re-install: no duplicate names
    // sc.exe takes each option name with its trailing "=" and its value as separate arguments; the
    // path is quoted so spaces in it survive.
    int rc = Run("sc.exe", "create", Program.ServiceName, "binPath=", "\"" + exe + "\"", "start=", "auto",
      "obj=", "NT AUTHORITY\\LocalService", "DisplayName=", Program.DisplayName);
    if (rc != 0) return rc;
    Run("sc.exe", "description", Program.ServiceName, "Queues OBRENIX jobs so they take turns with the processor, USB disks, network shares and the network; " +
      $"shows them at http://127.0.0.1:{Program.WebPort}/ and keeps an audit log.");
    // The failure count resets after 86400 seconds; the first two failures restart after 5000 ms,
    // and later ones after 60000 ms.
    Run("sc.exe", "failure", Program.ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/60000");
    Run("sc.exe", "start", Program.ServiceName);
    return 0;
  }

  public static int Uninstall()
  {
    if (!OperatingSystem.IsWindows()) return 1;
    // Any nonzero exit from query is taken as "not installed" and counts as success.
    if (Run("sc.exe", "query", Program.ServiceName) != 0) return 0;             // not installed
    Run("sc.exe", "stop", Program.ServiceName);
    // Wait for the stopped service's process to exit before deleting the service.
    for (int i = 0; i < 40 && Process.GetProcessesByName("obrenix-fifo").Count(p => { using (p) return p.Id != Environment.ProcessId; }) > 0; i++)
      Thread.Sleep(250);
    // The wait above gives up after 40 × 250 ms = 10 s, and the delete is attempted either way.
    return Run("sc.exe", "delete", Program.ServiceName);
  }

  /// <summary>
  /// Returns the tool's exit code, or -1 when it cannot be started.
  /// </summary>
  private static int Run(String file, params String[] args)
  {
    ProcessStartInfo info = new(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (String a in args) info.ArgumentList.Add(a);
    try
    {
      using Process p = Process.Start(info)!;
      String output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
      p.WaitForExit();
      // Nonzero exits from query and stop are expected when the service is missing or already
      // stopped, so only other commands print their output.
      if (p.ExitCode != 0 && args.FirstOrDefault() is not ("query" or "stop"))
        Console.Error.WriteLine($"{file} {String.Join(' ', args)}: {output.Trim()}");
      return p.ExitCode;
    }
    catch (System.ComponentModel.Win32Exception e)
    { Console.Error.WriteLine(file + ": " + e.Message); return -1; }
  }
}

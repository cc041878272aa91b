/*
 * Runs a job-queue server as a Windows service or systemd unit, or installs or uninstalls the
 * service when given the matching flag. Main first handles the setup and help flags, then builds a
 * web host bound to loopback and registers the shared singletons (options, audit log, queue,
 * process scanner, premium gate) and the background services. The same singleton instances are
 * captured by the endpoint lambdas, so the web page reads the live state that the background
 * services change. Every request passes one middleware that checks the Host header, guards POSTs
 * and adds response headers before any endpoint runs.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

namespace Obrenix.Fifo;

static partial class Program
{
  public const string ServiceName = "ObrenixFifo";
  public const string DisplayName = "OBRENIX FIFO Server";
  public const int WebPort = 48631;

  /// <summary>
  /// The setup and help flags are matched anywhere in the argument list and return before any host
  /// is built; if both are given, --install wins.
  /// </summary>
  public static int Main(string[] args)
  {
    if (args.Contains("--install"))
      return ServiceSetup.Install(DefaultDataFolder());
    if (args.Contains("--uninstall"))
      return ServiceSetup.Uninstall();
    if (args.Contains("--help") || args.Contains("-h") || args.Contains("/?"))
    {
      Console.WriteLine("obrenix-fifo [--data <dir>] | --install | --uninstall\n" +
        $"Job queue for OBRENIX on 127.0.0.1:{JobListener.Port}; web page http://127.0.0.1:{WebPort}/");
      return 0;
    }

    // The value after --data becomes the data folder: ["--data", "x"] gives d = 0 and 1 < 2, so x
    // is resolved to a full path, while a trailing ["--data"] fails 1 < 1 and falls back to the
    // default.
    int d = Array.IndexOf(args, "--data");
    var options = new ServerOptions
    {
      DataFolder = d >= 0 && d + 1 < args.Length ? Path.GetFullPath(args[d + 1]) : DefaultDataFolder(),
      ObrenixPath = FindObrenix()
    };

    // Args is empty so the arguments parsed above do not also feed host configuration, and the
    // content root is the executable's folder rather than the working directory.
    var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
    // Both service integrations are registered, and each takes effect only when the process is run
    // by its own service manager.
    builder.Host.UseWindowsService(o => o.ServiceName = ServiceName);
    builder.Host.UseSystemd();
    if (OperatingSystem.IsWindows())
      AddEventLog(builder.Logging);
    builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
    builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.WebPort));

    builder.Services.AddSingleton(options);
    builder.Services.AddSingleton<AuditLog>();
    builder.Services.AddSingleton<JobQueue>();
    builder.Services.AddSingleton<ProcessScanner>();
    builder.Services.AddSingleton<PremiumGate>();
    // The factory resolves the existing singleton, so the gate that runs in the background is the
    // same object that /api/status reads.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<PremiumGate>());
    builder.Services.AddHostedService<JobListener>();

    var app = builder.Build();
    var audit = app.Services.GetRequiredService<AuditLog>();
    var queue = app.Services.GetRequiredService<JobQueue>();
    var premium = app.Services.GetRequiredService<PremiumGate>();
    var processes = app.Services.GetRequiredService<ProcessScanner>();
    // Captured once, so "started" in /api/status reports when the host was built, in UTC.
    var startedAt = DateTime.UtcNow;
    string version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";
    // These audit entries mark each start and stop of the server.
    app.Lifetime.ApplicationStarted.Register(() => audit.Write("server-start", new JsonObject { ["version"] = version }));
    app.Lifetime.ApplicationStopping.Register(() => audit.Write("server-stop", new JsonObject()));

    // Web page on 127.0.0.1:WebPort.  Loopback only; POSTs must carry the X-OBRENIX header.
    app.Use(async (ctx, next) =>
    {
      String host = ctx.Request.Host.Host;
      if (host != "127.0.0.1" && host != "localhost")
      { ctx.Response.StatusCode = 400; return; }
      if (HttpMethods.IsPost(ctx.Request.Method))
      {
        String origin = ctx.Request.Headers.Origin.ToString();
        // An empty Origin is allowed, but every POST still needs the X-OBRENIX header, which a
        // plain cross-site form cannot set.
        if ((origin.Length > 0 && origin != $"http://127.0.0.1:{options.WebPort}" && origin != $"http://localhost:{options.WebPort}")
          || ctx.Request.Headers["X-OBRENIX"] != "1")
        { ctx.Response.StatusCode = 403; return; }
      }
      // These headers are set only on requests that passed the checks above, and before next() so
      // they are in place before any body is written.
      ctx.Response.Headers["X-Frame-Options"]               = "DENY";
      ctx.Response.Headers["X-Content-Type-Options"]        = "nosniff";
      ctx.Response.Headers["Cache-Control"]                 = "no-store";
      ctx.Response.Headers["Content-Security-Policy"]       =
        "default-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; img-src 'self' data:";
      await next();
    });
    app.MapGet("/", () => Results.Text(Resource("index.html"), "text/html; charset=utf-8"));
    app.MapGet("/favicon.ico", () => Results.Bytes(ResourceBytes("obrenix.ico"), "image/x-icon"));
    // Each call merges extra sections into the queue's own status object and rescans processes, so
    // the listed processes are current at the moment of the request.
    app.MapGet("/api/status", () =>
    {
      var o = queue.Status();
      o["server"] = new JsonObject
      {
        ["version"] = version,
        ["started"] = startedAt.ToString("o"),
        ["machine"] = Environment.MachineName,
        ["queueEnabled"] = queue.QueueEnabled,
        ["auditFolder"] = audit.Folder,
      };
      o["premium"] = new JsonObject
      {
        ["allowed"] = premium.Allowed,
        ["message"] = premium.Message,
        ["buyUrl"] = "https://shop.example/premium"
      };
      o["processes"] = new JsonArray(processes.Scan()
        .Select(p => new JsonObject { ["app"] = p.Name, ["pid"] = p.Id }).ToArray());
      return Json(o);
    });
    app.MapGet("/api/months", () => Json(new JsonArray(audit.Months().Select(m => (JsonNode)m).ToArray())));
    app.MapGet("/api/history", (string? month, string? q, int? limit) =>
    {
      // With no month, the current UTC month is used; the pattern checks only the form, not that
      // the month exists.
      String m = month ?? DateTime.UtcNow.ToString("yyyy-MM");
      if (!MonthPattern().IsMatch(m)) return Results.BadRequest();
      // The limit defaults to 500 and is clamped, so 0 becomes 1 and 10000 becomes 5000.
      var entries = audit.History(m, q ?? "", Math.Clamp(limit ?? 500, 1, 5000));
      return Json(new JsonArray(entries.Select(e => (JsonNode)e).ToArray()));
    });
    // Promotion also needs the queue enabled and otherwise answers 404, like an unknown id;
    // cancelling has no such check.
    app.MapPost("/api/jobs/{id:long}/promote", (long id) => queue.QueueEnabled && queue.Promote(id, "web page") ? Results.NoContent() : Results.NotFound());
    app.MapPost("/api/jobs/{id:long}/cancel", (long id) => queue.Cancel(id, "web page") ? Results.NoContent() : Results.NotFound());

    app.Run();
    return 0;
  }

  [SupportedOSPlatform("windows")]
  private static void AddEventLog(Microsoft.Extensions.Logging.ILoggingBuilder logging) =>
    logging.AddEventLog(s => { s.SourceName = "OBRENIX"; s.LogName = "Application"; });

  [GeneratedRegex("^\\d{4}-\\d{2}$")] private static partial Regex MonthPattern();

  /// <summary>
  /// The node is serialized to text and sent with an explicit JSON content type.
  /// </summary>
  private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json; charset=utf-8");

  private static string Resource(string name) => System.Text.Encoding.UTF8.GetString(ResourceBytes(name));
  /// <summary>
  /// The name must match the manifest resource name as it was embedded; the stream is copied into
  /// memory and returned as bytes.
  /// </summary>
  private static byte[] ResourceBytes(string name)
  {
    using Stream s = typeof(Program).Assembly.GetManifestResourceStream(name)!;
    using MemoryStream ms = new();
    s.CopyTo(ms);
    return ms.ToArray();
  }

  private static string DefaultDataFolder() => OperatingSystem.IsWindows()
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBRENIX", "fifo")
    : "/var/lib/obrenix-fifo";

  private static string FindObrenix()
  {
    String exe = OperatingSystem.IsWindows() ? "obrenix.exe" : "obrenix";
    String env = Environment.GetEnvironmentVariable("OBRENIX_EXE");
    // Search order: OBRENIX_EXE, the parent of the executable's folder, the executable's folder,
    // then /usr/bin off Windows. Empty entries are skipped, and null is returned when nothing
    // exists.
    String[] candidates = [env ?? ""
      , Path.Combine(AppContext.BaseDirectory, ".." , exe)
      , Path.Combine(AppContext.BaseDirectory, exe)
      , OperatingSystem.IsWindows() ? "" : "/usr/bin/obrenix"];
    // GetFullPath also folds the "..": with the executable in /opt/x/bin/, the second candidate
    // becomes /opt/x/obrenix.
    return candidates.Where(c => c.Length > 0 && File.Exists(c)).Select(Path.GetFullPath).FirstOrDefault();
  }
}

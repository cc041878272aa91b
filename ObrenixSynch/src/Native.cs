/*
 * Declares P/Invoke bindings to ObrenixCore.dll and turns the core's text answers into strings or
 * JSON documents. Most calls take the nint handle that mc_synch_open returns. Calls that return
 * text are private and are reached only through Fill. Fill first asks the core how big the answer
 * is, then reads it into a StringBuilder of that size, retrying if the size changes. Summary,
 * List, Plan and Result then parse that text as JSON, and each reports a failure through its out
 * error string.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Obrenix.Synch;

/// <summary>
/// The plain C calls into ObrenixCore.dll.  Strings come back through a growing
/// caller buffer – ObrenixCore never owns memory we free.  Everything else uses
/// blittable values or the one progress delegate.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Every import below names this one library, so renaming the DLL only takes a change here.
    /// </summary>
    private const string Dll = "ObrenixCore.dll";

    /// <summary>
    /// These are plain int values for a mode argument; nothing in this class checks a mode against
    /// them.
    /// </summary>
    public const int ModeSynch = 0;
    public const int ModeRestore = 1;
    public const int ModeCopySelected = 2;
    public const int ModeDeleteSelected = 3;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern nint mc_synch_open();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void mc_synch_close(nint h);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void mc_synch_cancel(nint h);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_synch_compare(nint h, string source, string target, int content,
                                              string exclude, SynchProgress? cb, nint user);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_synch_summary(nint h, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_synch_list(nint h, string folder, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_synch_plan(nint h, int mode, string selection, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_synch_apply(nint h, string keep, int noDelete, int workers,
                                            SynchProgress? cb, nint user);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_synch_result(nint h, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_synch_delete(nint h, int side, string paths);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_synch_mkdir(nint h, int side, string rel);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_synch_preset(string name, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_synch_suggested_workers(string source, string target);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_log_error(string app, string text);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint mc_last_error();

    /// <summary>The core's message for the last call that failed.</summary>
    public static string LastError()
    {
        // PtrToStringUni returns null for a zero pointer, so a core with no stored message still
        // gives callers readable text.
        var p = mc_last_error();
        return Marshal.PtrToStringUni(p) ?? "unknown error";
    }

    /// <summary>
    /// Read a string the core tells us the size of, growing the buffer if
    /// the size we guessed first is not enough.
    /// </summary>
    private static string? Fill(Func<StringBuilder?, int, int> call, out string error)
    {
        error = "";
        // The size probe passes a null buffer and a length of 0. The core's return value is read
        // as the size it needs, a negative value meaning failure.
        int need = call(null, 0);
        for (int i = 0; i < 3; i++)
        {
            // A negative value, whether from the probe or a later call, means failure, and the
            // core's own message is copied into error.
            if (need < 0) { error = LastError(); return null; }
            if (need == 0) return "";
            // The sixteen extra characters give some slack. For example, a probe answer of 40
            // gives a capacity of 56, and the second call fills it and returns 0.
            var sb = new StringBuilder(need + 16);
            int got = call(sb, sb.Capacity);
            if (got == 0) return sb.ToString();
            // A positive return means the text did not fit and is the new size to try. At most
            // three sized reads are attempted before giving up.
            need = got;
        }
        error = "the answer kept growing";
        return null;
    }

    /// <summary>
    /// The error text comes from Fill when the read fails, and from Parse when the JSON is
    /// malformed.
    /// </summary>
    public static JsonDocument? Summary(nint h, out string error)
        => Parse(Fill((b, n) => mc_synch_summary(h, b!, n), out error), ref error);

    public static JsonDocument? List(nint h, string folder, out string error)
        => Parse(Fill((b, n) => mc_synch_list(h, folder, b!, n), out error), ref error);

    public static JsonDocument? Plan(nint h, int mode, string selection, out string error)
        => Parse(Fill((b, n) => mc_synch_plan(h, mode, selection, b!, n), out error), ref error);

    public static JsonDocument? Result(nint h, out string error)
        => Parse(Fill((b, n) => mc_synch_result(h, b!, n), out error), ref error);

    public static string Preset(string name)
    {
        // The error text is discarded, so a failure and an empty preset both come back as "".
        return Fill((b, n) => mc_synch_preset(name, b!, n), out _) ?? "";
    }

    private static JsonDocument? Parse(string? text, ref string error)
    {
        // A null here means Fill already failed. The ref error passes through unchanged, keeping
        // the core's message.
        if (text is null) return null;
        // Only JsonException is caught; any other exception from parsing reaches the caller.
        try { return JsonDocument.Parse(text); }
        catch (JsonException ex) { error = "bad answer from ObrenixCore: " + ex.Message; return null; }
    }

    /// <summary>
    /// Progress callback from ObrenixCore.  The delegate must stay alive for as
    /// long as the DLL may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate int SynchProgress(string phase, ulong done, ulong total,
                                      ulong bytesDone, ulong bytesTotal,
                                      string? current, nint user);
}

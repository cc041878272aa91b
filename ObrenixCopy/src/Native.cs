/*
 * Declares the managed entry points into the native copy engine, plus wrappers that size text
 * buffers and turn failures into null, empty strings or fallbacks. Engine calls use the Cdecl
 * convention and mostly pass strings as UTF-16. Results come back as integer status codes, with
 * detail read afterward through LastError, or by filling caller-sized StringBuilder buffers. A
 * handle from mc_copy_connect is passed to the listing, folder, transfer, cancel and sync calls
 * and is released with mc_copy_close. PINs are encrypted separately through Windows DPAPI and
 * stored as base64.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrenix.Copy;

static class Native
{
    const string Dll = "ObrenixCore.dll";

    /// <summary>Queue observer callback: verb + target + place, and who we are waiting for.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void QueueCallback(string verb, string target, int place, string waitingFor, double waitedSeconds, IntPtr user);

    /// <summary>
    /// The engine receives a function pointer built from this delegate, so the delegate object must
    /// stay referenced from managed code for as long as the engine may call it; otherwise the
    /// garbage collector can reclaim it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_set_queue_callback(QueueCallback cb, IntPtr user);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_discover(int timeoutMs, StringBuilder buf, int len);

    /// <summary>
    /// The returned handle is what the session calls below take and what mc_copy_close releases.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mc_copy_connect(string address, int port, string pin);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_copy_close(IntPtr session);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_welcome(IntPtr session, StringBuilder buf, int len);

    /// <summary>
    /// Private because callers go through List, which handles a buffer that is too small.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mc_copy_list")]
    static extern int mc_copy_list(IntPtr session, string path, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_mkdir(IntPtr session, string path);

    /// <summary>
    /// Apart from Cancel, these values are distinct powers of two (1, 2, 4).
    /// </summary>
    public const int ConfirmCancel = 0;
    public const int ConfirmContinue = 1;
    public const int ConfirmOverwrite = 2;
    public const int ConfirmDelete = 4;

    /// <summary>
    /// With sequential layout, field order and sizes must match the engine's struct exactly. Twelve
    /// 64-bit counters come before the two 32-bit ints, and reordering or resizing any field shifts
    /// every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CopyPlan
    {
        public ulong Add, Replace, Same, Newer;
        public ulong AddBytes, ReplaceBytes, SameBytes, NewerBytes;
        public ulong Remove, RemoveDirs, RemoveBytes;
        public ulong TargetFiles;
        public int Sync;
        public int Trash;
    }

    // The engine counts instead of deciding; the host owns all of these policies.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate int CopyConfirm(ref CopyPlan plan, string names, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate int CopyProgress(ulong done, ulong total, string file, IntPtr user);

    /// <summary>
    /// Seconds is a double placed between the first five and last five ulong counters, so it must
    /// stay in that position for the layout to line up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CopyStats
    {
        public ulong Files, Bytes, WireBytes, Chunks, Skipped;
        public double Seconds;
        public ulong Unchanged, KeptNewer, Removed, Trashed, RemoveFailed;
    }

    /// <summary>
    /// Paths are marshalled as an array of UTF-16 string pointers, with count given separately. The
    /// progress and confirm delegates only have to live for the duration of this call.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_get(IntPtr session,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr), In] string[] remotePaths, int count,
        string localDir, int connections, CopyProgress cb, CopyConfirm confirm, IntPtr user, out CopyStats stats);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_send(IntPtr session,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr), In] string[] localPaths, int count,
        string remoteDir, int connections, CopyProgress cb, CopyConfirm confirm, IntPtr user, out CopyStats stats);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_copy_cancel(IntPtr session);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_set_sync(IntPtr session, int on);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_share_allowed(string path, out int isDir);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_pin_check(string pin);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mc_netsvc_request")]
    static extern int mc_netsvc_request(string json, StringBuilder reply, int replyLen);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_machine_name(StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_license_status(StringBuilder machineId, int idLen, StringBuilder message, int msgLen);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_license_install(string key);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_premium_status(StringBuilder message, int msgLen, out int trialDaysLeft);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_log_error(string app, string text);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr mc_last_error();
    /// <summary>
    /// PtrToStringUni returns null for a null pointer, so a missing engine message becomes "unknown
    /// error".
    /// </summary>
    public static string LastError() => Marshal.PtrToStringUni(mc_last_error()) ?? "unknown error";

    /// <summary>Full listing from the engine. Grows the buffer when needed.</summary>
    public static string? List(IntPtr session, string path)
    {
        // The first attempt uses 65,536 characters (1 << 16).
        var sb = new StringBuilder(1 << 16);
        int n = mc_copy_list(session, path, sb, sb.Capacity);
        // A positive return is treated as the size to retry with. For example, a first result of
        // 100000 gives a 100,016-character buffer and one more call.
        if (n > 0)
        {
            sb = new StringBuilder(n + 16);
            n = mc_copy_list(session, path, sb, sb.Capacity);
        }
        // Only a zero status yields text. A negative first result, or a nonzero second result,
        // returns null, and there is never a third attempt.
        return n == 0 ? sb.ToString() : null;
    }

    /// <summary>Request to the engine's network services; null with the error on failure.</summary>
    public static string? Service(string json, out string error)
    {
        // The buffer is fixed at 524,288 characters (512 * 1024). Unlike List, this method never
        // retries with a larger one.
        var sb = new StringBuilder(512 * 1024);
        if (mc_netsvc_request(json, sb, sb.Capacity) != 0) { error = LastError(); return null; }
        // The out parameter must be assigned on every path, so success sets it to empty.
        error = "";
        return sb.ToString();
    }

    public static string MachineName()
    {
        var sb = new StringBuilder(256);
        // Falls back to the .NET machine name whenever the engine call returns nonzero.
        return mc_net_machine_name(sb, sb.Capacity) == 0 ? sb.ToString() : Environment.MachineName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    private static byte[]? Dpapi(byte[] data, bool protect)
    {
        // Pinning stops the garbage collector from moving the array while native code reads its
        // address. The finally block releases the pin on every path, failure included.
        var h = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new DataBlob { Size = data.Length, Data = h.AddrOfPinnedObject() };
            // The outb variable declared in the protect branch is also used by the unprotect
            // branch. Only protect passes a description string.
            bool ok = protect
                ? CryptProtectData(ref input, "OBRENIX Copy PIN", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out var outb)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out outb);
            // On failure, null is returned without reading outb.
            if (!ok) return null;
            var result = new byte[outb.Size];
            // The output is copied into a managed array first, then its native buffer is released
            // with LocalFree. Skipping that call would leak memory on every round trip.
            Marshal.Copy(outb.Data, result, 0, outb.Size);
            LocalFree(outb.Data);
            return result;
        }
        finally { h.Free(); }
    }

    /// <summary>DPAPI (current user) round trip for PINs; base64 out, "" on failure.</summary>
    public static string Protect(string text) => Convert.ToBase64String(Dpapi(Encoding.UTF8.GetBytes(text), true) ?? []);
    /// <summary>
    /// Both failure modes give "": malformed base64 throws and is caught here, and a decryption
    /// failure makes Dpapi return null.
    /// </summary>
    public static string Unprotect(string base64)
    {
        try
        {
            var raw = Dpapi(Convert.FromBase64String(base64), false);
            return raw == null ? "" : Encoding.UTF8.GetString(raw);
        }
        catch { return ""; }
    }
}

/*
 * Binds the GUI to the native core library, whose exports compress, add to, extract, verify and
 * list archives, handle zip, 7z and tar variants, manage signing keys, profiles, licensing and LAN
 * transfer. Most entries are raw externs that return an int status and write text into
 * caller-sized StringBuilder buffers. A few private externs are reached only through public
 * wrappers that pass a zero user pointer and, when the status is zero, refresh the shared static
 * Skipped field. Skipped reflects only the latest wrapped call, so read it after that wrapper
 * returns and before the next one runs. Pure helpers map format codes to names and extensions and
 * strip archive suffixes from file names.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrenix.Gui;

/// <summary>
/// P/Invoke surface over the core's C ABI. Strings cross the boundary as UTF-16.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Every core import binds to this name, and the loader resolves it on the first call, so a
    /// missing library shows up as a DllNotFoundException at that call rather than at startup.
    /// </summary>
    private const string Dll = "ObrenixCore.dll";

    /// <summary>
    /// Format codes shared with the core; FormatName treats any code not listed, FormatObrenix
    /// included, as "OBRENIX", and TarFormatFromName uses 0 to mean that no tar format applies.
    /// </summary>
    public const int FormatObrenix = 1;
    public const int FormatZip = 2;
    public const int FormatSevenZ = 3;

    /// <summary>
    /// The tar codes must stay contiguous from 4 to 7 because IsTarFormat tests a range; a new tar
    /// variant outside that range would not count as tar or as foreign.
    /// </summary>
    public const int FormatTar = 4;
    public const int FormatTarGz = 5;
    public const int FormatTarXz = 6;
    public const int FormatTarBz2 = 7;

    /// <summary>
    /// If the core keeps this pointer for later calls, the caller must keep the delegate
    /// referenced, for example in a field, because the marshalled thunk dies when the delegate is
    /// garbage collected.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_set_queue_callback(QueueCallback cb, nint user);

    /// <summary>
    /// Fills an Options struct that can then be edited and passed by ref to the compress and create
    /// calls below.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_default_options(out Options options);

    /// <summary>
    /// Calling this extern directly leaves Skipped unchanged; Compress wraps it. SizeParamIndex = 2
    /// is zero-based and tells the marshaller that count, the third parameter, is the length of the
    /// UTF-16 pointer array.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_compress(string archive,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)]
        string[] inputs, int count, ref Options options, ProgressCallback? cb, nint user, out Stats stats);

    /// <summary>
    /// Private; callers go through Add, which passes inputs.Length as the count.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_add")]
    private static extern int mc_add(string archive,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)]
        string[] inputs, int count, string? intoFolder, ref Options options,
        ProgressCallback? cb, nint user, out Stats stats, out ulong replaced);

    /// <summary>
    /// files has no SizeParamIndex: the uint array is blittable and is passed as a pointer to its
    /// first element, and a null array passes a null pointer.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_extract(string archive, string? outDir,
        uint[]? files, int count, int threads, int overwrite, ProgressCallback? cb, nint user, out Stats stats);

    /// <summary>
    /// Uses the same Stats out struct as the compress calls.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_verify(string archive, int threads,
        ProgressCallback? cb, nint user, out Stats stats);

    /// <summary>
    /// The returned handle is a raw nint, not a SafeHandle, so nothing here closes it on its own;
    /// mc_file_count, mc_get_file_info, mc_file_path and mc_archive_backend take it, and mc_close
    /// is the matching call.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mc_open(string archive);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_file_count(nint archive);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_get_file_info(nint archive, int index, out FileInfo info);

    /// <summary>
    /// The marshaller hands the core a native UTF-16 buffer sized from the builder's capacity, so
    /// len should be that capacity, as Keys does with buf.Capacity.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_file_path(nint archive, int index, StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_archive_backend(nint archive, StringBuilder buf, int len);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_close(nint archive);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_gpu_info(StringBuilder buf, int len);

    /// <summary>
    /// Two separate output buffers, each with its own length.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_license_status(StringBuilder machineId, int idLen, StringBuilder message, int msgLen);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_license_install(string keyText);

    /// <summary>
    /// The message goes into the buffer and the trial day count comes back through the out int.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_premium_status(StringBuilder message, int msgLen, out int trialDaysLeft);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_premium_allows(int feature);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_gpu_level(StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_describe(StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_get_workspace(StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_set_workspace(string? path);

    /// <summary>
    /// Writes a directory into dir and its reason text into why, each limited by its own length.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_staging_dir_for(string archive, StringBuilder dir, int dirLen,
        StringBuilder why, int whyLen);

    /// <summary>
    /// Here inputs is the first parameter, so the count sits at zero-based index 1.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_estimate_size(
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)]
        string[] inputs, int count, out ulong bytes);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_copy_file(string from, string to, int overwrite, ProgressCallback? cb, nint user);

    /// <summary>
    /// The returned follow handle is the first argument to mc_compress_followed (through
    /// CompressFollowed), mc_follow_copy, mc_follow_cancel and mc_follow_free.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mc_follow_new(string staged, string archive, int overwrite);

    /// <summary>
    /// Private; CompressFollowed wraps it and keeps Skipped up to date.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_compress_followed")]
    private static extern int mc_compress_followed(nint follow,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)]
        string[] inputs, int count, ref Options options, ProgressCallback? cb, nint user, out Stats stats);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_follow_copy(nint follow, ProgressCallback? cb, nint user);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_follow_cancel(nint follow);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_follow_free(nint follow);

    // LAN send/receive
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_machine_name(StringBuilder buf, int len);

    /// <summary>
    /// Strings arrive as native UTF-16 and are copied into managed strings. The int result goes
    /// back to the core as this side's answer to the offer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate int NetOfferCallback(string fromName, string fromAddress, string archive,
        ulong bytes, int exists, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate int NetProgressCallback(string archive, ulong done, ulong total, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void NetLogCallback(string line, nint user);

    /// <summary>
    /// The three callbacks may be invoked after this call returns, so the delegates must stay
    /// referenced at least until mc_net_receiver_stop.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_receiver_start(string? targetDir, int extract,
        NetOfferCallback? offer, NetProgressCallback? progress, NetLogCallback? log, nint user);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_receiver_stop();

    /// <summary>
    /// Discovery results come back as text in buf, waiting at most timeoutMs.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_discover(int timeoutMs, StringBuilder buf, int len);

    /// <summary>
    /// The core writes its result text into the result buffer, which holds up to resultLen
    /// characters.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_send(string address, int port, string archive, string? displayName,
        ulong sourceBytes, ProgressCallback? cb, nint user, StringBuilder result, int resultLen);

    /// <summary>
    /// Sends a JSON request string and receives the reply as text in the reply buffer.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_netsvc_request(string json, StringBuilder reply, int replyLen);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_net_target_allowed(string path);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_log_error(string app, string text);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_options_for(string archive, out Options opt,
        StringBuilder why, int whyLen);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_set_role(int role);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_get_role();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_reset();

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_list(StringBuilder buf, int len);

    /// <summary>
    /// The layout must match the native struct field for field. Name is an inline array of 64
    /// UTF-16 characters, and longer names are truncated when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProfileValues
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
        /// <summary>
        /// Eight ints follow Name in this exact order; reordering them shifts every value the core
        /// reads.
        /// </summary>
        public int Role, Level, Threads, PackAvgKb, GpuScan, GpuCodec, GpuOnly, Dedupe;
    }

    /// <summary>
    /// mc_profile_get fills the struct for a named profile, and mc_profile_put sends one back by
    /// ref.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_get(string name, out ProfileValues values);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_put(ref ProfileValues values);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_select(string name);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_profile_delete(string name);

    /// <summary>
    /// Returns a pointer to a native UTF-16 string that LastError copies; a null pointer becomes
    /// "unknown error" there.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint mc_last_error();

    /// <summary>
    /// Private; reached through LastSkipped.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_last_skipped(StringBuilder buf, int len);

    /// <summary>
    /// Reports the signature of the last operation through the same Signature struct that
    /// mc_archive_signature fills.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_last_signature(out Signature sig);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_archive_signature(string archive, out Signature sig);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_set_signing_key(string name, string passphrase);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mc_set_resilient(int on);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_sign_archive(string archive, string keyName, string passphrase, int threads);

    /// <summary>
    /// Private; Keys wraps it and parses the text with Rows.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_key_list")]
    private static extern int mc_key_list(StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_key_new(string name, string passphrase, StringBuilder publicKey, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_key_delete")]
    public static extern int mc_key_delete(string name);

    /// <summary>
    /// Private; TrustedSigners wraps it and parses the text with Rows.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_trusted_list")]
    private static extern int mc_trusted_list(StringBuilder buf, int len);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_trust_signer")]
    public static extern int mc_trust_signer(string publicKey, string name);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_untrust_signer")]
    public static extern int mc_untrust_signer(string nameOrFingerprint);

    /// <summary>One row of a signing-key or trusted-signer listing.</summary>
    public sealed record KeyRow(string Name, string Fingerprint, string PublicKey, bool Flag);

    /// <summary>
    /// Splits on '\n' and drops empty lines, then splits each line on tabs; lines with fewer than
    /// four fields are dropped silently and extra fields are ignored. Flag is true only when the
    /// fourth field is exactly "1", so "work\tAB12\tKEY\t1" gives KeyRow("work", "AB12", "KEY",
    /// true).
    /// </summary>
    private static List<KeyRow> Rows(string text) => text.Split(
            new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(l => l.Split('\t'))
        .Where(p => p.Length >= 4)
        .Select(p => new KeyRow(p[0], p[1], p[2], p[3] == "1"))
        .ToList();

    /// <summary>
    /// Allows 65536 characters; any nonzero status yields an empty list, so callers cannot tell a
    /// failed listing from an empty key store.
    /// </summary>
    public static List<KeyRow> Keys()
    {
        var buf = new StringBuilder(65536);
        return mc_key_list(buf, buf.Capacity) != 0 ? new List<KeyRow>() : Rows(buf.ToString());
    }

    /// <summary>
    /// Same rule as Keys, but with a 256 * 1024 character buffer.
    /// </summary>
    public static List<KeyRow> TrustedSigners()
    {
        var buf = new StringBuilder(256 * 1024);
        return mc_trusted_list(buf, buf.Capacity) != 0 ? new List<KeyRow>() : Rows(buf.ToString());
    }

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_detect_format(string path);

    /// <summary>
    /// Format and path come before inputs, so the count is at index 3. CreateZip, Create7z and
    /// CreateTar all reach this one export.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_create_foreign(int format, string path,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 3)]
        string[] inputs, int count, ref Options options, ProgressCallback? cb, nint user, out Stats stats);

    /// <summary>
    /// Private; CompressSfx wraps it.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mc_compress_sfx(string program,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)]
        string[] inputs, int count, ref Options options, ProgressCallback? cb, nint user, out Stats stats);

    /// <summary>
    /// totalBytes is a signed long, unlike the ulong counters in Stats.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_make_sfx(string archive, string program, int overwrite,
        ProgressCallback? cb, nint user, out long totalBytes);

    /// <summary>
    /// Private; ExtractForeign always passes 0 threads.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "mc_extract_foreign")]
    private static extern int mc_extract_foreign(string source, string outDir, int overwrite, int threads,
        ProgressCallback? cb, nint user, out Stats stats);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_convert_to_obrenix(string source, string archive, ref Options options,
        ProgressCallback? cb, nint user, out Stats stats);

    /// <summary>
    /// wasSigned comes back as an int through its own out parameter.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mc_convert_from_obrenix(string archive, string output, int format, ref Options options,
        ProgressCallback? cb, nint user, out Stats stats, out int wasSigned);

    /// <summary>
    /// Four ulongs and then two uints make a 40-byte struct with no padding; it holds no strings,
    /// so CharSet has no effect here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileInfo
    {
        public ulong Size, MTime, ChunkCount, StoredBytes;
        public uint Attrs, Reserved;
    }

    /// <summary>
    /// Fourteen ints in native order. The struct is blittable and passed by ref, so the core works
    /// on the caller's copy, and any changes it makes are visible after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Options
    {
        public int Level, Threads, MinChunk, AvgChunk, MaxChunk;
        public int UseGpu, Dedupe;
        public int GpuCodec, GpuOnly;
        public int PackAvgChunk, PackMinChunk, PackMaxChunk;
        public int Overwrite, SkipUnreadable;
    }

    /// <summary>
    /// Not blittable: after four ints and a ulong come inline UTF-16 arrays of 128, 32, 64 and 512
    /// characters, copied in and out by the marshaller, so field order and sizes must match the
    /// core.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Signature
    {
        public int State, Trusted, ContentChecked, Reserved;
        public ulong SignedAt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Signer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Fingerprint;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string PublicKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)] public string Text;
    }

    /// <summary>
    /// Dirs sits after the 256-character Backend array, at the end, and must stay there to match
    /// the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Stats
    {
        public ulong BytesIn, BytesOut, Files, Chunks, DupChunks, StoredChunks;
        public ulong GpuChunks, CpuChunks;
        public double Seconds, ScanSeconds;
        public int Threads, SkippedFiles;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Backend;
        public ulong Dirs;
    }

    /// <summary>
    /// SHChangeNotify codes: SHCNE_UPDATEITEM and SHCNE_UPDATEDIR as events, and SHCNF_PATHW, which
    /// marks path as a UTF-16 string and so matches CharSet.Unicode.
    /// </summary>
    private const int ShcneUpdateItem = 0x00002000;
    private const int ShcneUpdateDir = 0x00001000;
    private const uint ShcnfPathW = 0x0005;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern void SHChangeNotify(int eventId, uint flags, string? path, nint unused);

    /// <summary>Tell Explorer a path changed so it refreshes its view of it. Best-effort, never throws.</summary>
    public static void NotifyChanged(string path)
    {
        // The catch-all swallows any exception from the shell call, such as a failure to load
        // shell32, so a refresh can never break the operation that asked for it.
        try
        {
            // Both events are sent so Explorer refreshes the path as an item and, when it is a
            // folder, its contents.
            SHChangeNotify(ShcneUpdateItem, ShcnfPathW, path, nint.Zero);
            SHChangeNotify(ShcneUpdateDir, ShcnfPathW, path, nint.Zero);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The marshaller keeps a delegate passed as an argument alive for that call; the int result
    /// goes back to the core.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate int ProgressCallback(ulong done, ulong total, nint user);

    /// <summary>
    /// Queue reports carry the verb, target, place, what is awaited and seconds waited; they are
    /// registered through mc_set_queue_callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void QueueCallback(string verb, string target, int place, string waitingFor,
        double waitedSeconds, nint user);

    /// <summary>The core's last error text.</summary>
    public static string LastError() => Marshal.PtrToStringUni(mc_last_error()) ?? "unknown error";

    // Entries the last operation skipped; empty when none
    public static volatile string Skipped = "";

    /// <summary>Skipped entries of the last operation, or empty.</summary>
    public static string LastSkipped()
    {
        // Allows 65536 characters; any nonzero status gives "" rather than partial text.
        StringBuilder buf = new(65536);
        return mc_last_skipped(buf, buf.Capacity) != 0 ? "" : buf.ToString();
    }

    /// <summary>mc_add, keeping the list of skipped entries.</summary>
    public static int Add(string archive, string[] inputs, string? intoFolder, ref Options options,
        ProgressCallback? cb, out Stats stats, out ulong replaced)
    {
        // Passing inputs.Length means the count cannot disagree with the array, and the zero user
        // means the callback always receives zero.
        var status = mc_add(archive, inputs, inputs.Length, intoFolder, ref options, cb, nint.Zero,
            out stats, out replaced);
        // The status is tested first, so stats is read only after a zero status. For example,
        // status 0 with SkippedFiles 3 stores the core's list, while any failure clears Skipped to
        // "" and drops an earlier call's list.
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    /// <summary>mc_compress_followed, keeping the list of skipped entries.</summary>
    public static int CompressFollowed(nint follow, string[] inputs, int count, ref Options options,
        ProgressCallback? cb, out Stats stats)
    {
        // Unlike Add, the count here comes from the caller and must not exceed inputs.Length.
        var status = mc_compress_followed(follow, inputs, count, ref options, cb, nint.Zero, out stats);
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    /// <summary>mc_compress, keeping the list of skipped entries.</summary>
    public static int Compress(string archive, string[] inputs, int count, ref Options options,
        ProgressCallback? cb, nint user, out Stats stats)
    {
        // The only wrapper here that forwards a caller-supplied user value to the core.
        var status = mc_compress(archive, inputs, count, ref options, cb, user, out stats);
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    /// <summary>
    /// These compound suffixes are tried before the bare ".gz", ".xz" and ".bz2", so "logs.tar.gz"
    /// loses ".tar.gz" and not just ".gz".
    /// </summary>
    private static readonly string[] TarExtensions =
        { ".tar.gz", ".tgz", ".tar.xz", ".txz", ".tar.bz2", ".tbz2", ".tbz", ".tar" };

    /// <summary>
    /// Relies on the tar codes being contiguous: 4 through 7 are true, and 1 to 3 or 8 are false.
    /// </summary>
    public static bool IsTarFormat(int f) => f >= FormatTar && f <= FormatTarBz2;

    /// <summary>
    /// FormatObrenix and unknown codes are not foreign; zip, 7z and the four tar codes are.
    /// </summary>
    public static bool IsForeign(int f) => f == FormatZip || f == FormatSevenZ || IsTarFormat(f);

    /// <summary>
    /// Every unlisted code, including FormatObrenix and unknown values, is named "OBRENIX".
    /// </summary>
    public static string FormatName(int f) => f switch
    {
        FormatZip => "zip",
        FormatSevenZ => "7z",
        FormatTar => "tar",
        FormatTarGz => "tar.gz",
        FormatTarXz => "tar.xz",
        FormatTarBz2 => "tar.bz2",
        _ => "OBRENIX"
    };

    /// <summary>
    /// FormatObrenix yields the lowercase ".obrenix" rather than "." + "OBRENIX"; other codes, unknown ones
    /// included, get "." plus their FormatName, e.g. FormatTarXz gives ".tar.xz".
    /// </summary>
    public static string FormatExtension(int f) => f == FormatObrenix ? ".obrenix" : "." + FormatName(f);

    /// <summary>The tar format a file name implies, or 0.</summary>
    public static int TarFormatFromName(string path)
    {
        // Matching is case-insensitive, so "BACKUP.TAR.GZ" gives FormatTarGz; 0 means the name
        // implies no tar format, not FormatObrenix.
        var lower = path.ToLowerInvariant();
        // "data.gz" gives 0 because a bare compressor suffix implies no tar. Each test looks at a
        // distinct suffix, and ".tar" comes last.
        if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz")) return FormatTarGz;
        if (lower.EndsWith(".tar.xz") || lower.EndsWith(".txz")) return FormatTarXz;
        if (lower.EndsWith(".tar.bz2") || lower.EndsWith(".tbz2") || lower.EndsWith(".tbz")) return FormatTarBz2;
        if (lower.EndsWith(".tar")) return FormatTar;
        return 0;
    }

    /// <summary>The file name without its archive extension, compound tar extensions included.</summary>
    public static string ArchiveStem(string path)
    {
        // Only the file name is used, so the directory is dropped: "C:\x\logs.tar.gz" gives
        // "logs".
        var name = Path.GetFileName(path);
        var lower = name.ToLowerInvariant();
        foreach (var ext in TarExtensions)
        {
            // The length guard keeps at least one character; an exact ".tar.gz" skips this loop
            // and the ".gz" rule below then yields ".tar". Invariant lowercasing keeps the length,
            // so indices found in lower can cut name and keep its casing.
            if (lower.EndsWith(ext) && lower.Length > ext.Length)
                return name.Substring(0, name.Length - ext.Length);
        }
        // Bare compressor suffixes are stripped whole, so "notes.txt.gz" gives "notes.txt".
        foreach (var ext in new[] { ".gz", ".xz", ".bz2" })
        {
            if (lower.EndsWith(ext) && lower.Length > ext.Length)
                return name.Substring(0, name.Length - ext.Length);
        }
        // Otherwise only the last extension is dropped: "a.b.obrenix" gives "a.b".
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// For "D:\out\data.tar.gz" and ".zip" this gives "D:\out\data.zip"; GetDirectoryName returns
    /// null for a root path, and then only the new file name is returned.
    /// </summary>
    public static string WithArchiveExtension(string path, string ext) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "", ArchiveStem(path) + ext);

    /// <summary>
    /// Same skipped-entry rule as Compress, with the format fixed to zip.
    /// </summary>
    public static int CreateZip(string path, string[] inputs, ref Options options,
        ProgressCallback? cb, out Stats stats)
    {
        var status = mc_create_foreign(FormatZip, path, inputs, inputs.Length, ref options, cb, nint.Zero, out stats);
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    /// <summary>
    /// Same as CreateZip but for 7z.
    /// </summary>
    public static int Create7z(string path, string[] inputs, ref Options options,
        ProgressCallback? cb, out Stats stats)
    {
        var status = mc_create_foreign(FormatSevenZ, path, inputs, inputs.Length, ref options, cb, nint.Zero, out stats);
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    /// <summary>mc_compress_sfx, keeping the list of skipped entries.</summary>
    public static int CompressSfx(string program, string[] inputs, ref Options options,
        ProgressCallback? cb, out Stats stats)
    {
        var status = mc_compress_sfx(program, inputs, inputs.Length, ref options, cb, nint.Zero, out stats);
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    /// <summary>
    /// The format is passed to the core unchecked, so a caller should supply one for which
    /// IsTarFormat is true.
    /// </summary>
    public static int CreateTar(int format, string path, string[] inputs, ref Options options,
        ProgressCallback? cb, out Stats stats)
    {
        var status = mc_create_foreign(format, path, inputs, inputs.Length, ref options, cb, nint.Zero, out stats);
        Skipped = status == 0 && stats.SkippedFiles > 0 ? LastSkipped() : "";
        return status;
    }

    public static int ExtractForeign(string source, string outDir, int overwrite,
        ProgressCallback? cb, out Stats stats)
    {
        // Zero is passed as the thread count.
        var status = mc_extract_foreign(source, outDir, overwrite, 0, cb, nint.Zero, out stats);
        // Unlike the create wrappers, this reads the skipped list whenever the status is zero,
        // without checking SkippedFiles, so Skipped may hold the core's text even when the count
        // is zero.
        Skipped = status == 0 ? LastSkipped() : "";
        return status;
    }
}

/*
 * Declares the NDI C functions and their 64-bit struct layouts, converts strings to and from the
 * zero-terminated UTF-8 the library uses, and finds and loads the runtime DLL. Load, used for the
 * interactive start, checks the layouts and looks for the runtime in two environment folders and
 * the application folder. If none has it, Load asks the user to pick the DLL, then initializes the
 * library. Probe does the same checks without dialogs, reports on the console and returns 0 or 1
 * as an exit code. Every import binds to the bare DLL name, so Initialize puts the chosen folder
 * first in PATH before the first call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

// P/Invoke to the NDI runtime (public C ABI, 64-bit layout).
static class Ndi
{
    /// <summary>
    /// Every import uses this bare file name, so the file that loads depends on the DLL search path
    /// at the first call.
    /// </summary>
    const string Lib = "Processing.NDI.Lib.x64.dll";
    internal const int FourCCBGRA = 1095911234, FourCCBGRX = 1481787202;
    /// <summary>
    /// Passed as the timecode of sent frames, so that NDI creates the timecode itself.
    /// </summary>
    internal const long Synthesize = long.MaxValue;

    [StructLayout(LayoutKind.Sequential)] internal struct Source { public IntPtr name, url; }
    /// <summary>
    /// The bool is marshalled as one byte to match the C layout. The following pointers are then
    /// 8-byte aligned, which gives 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Find { [MarshalAs(UnmanagedType.U1)] public bool local; public IntPtr groups, extraIps; }
    [StructLayout(LayoutKind.Sequential)] internal struct Receiver { public Source source; public int color, bandwidth; [MarshalAs(UnmanagedType.U1)] public bool fields; public IntPtr name; }
    [StructLayout(LayoutKind.Sequential)] internal struct Sender { public IntPtr name, groups; [MarshalAs(UnmanagedType.U1)] public bool clockVideo; [MarshalAs(UnmanagedType.U1)] public bool clockAudio; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Video { public int width, height, fourCC, rateN, rateD; public float aspect; public int format; public long timecode; public IntPtr data; public int stride; public IntPtr metadata; public long timestamp; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Audio { public int sampleRate, channels, samples; public long timecode; public IntPtr data; public int channelStride; public IntPtr metadata; public long timestamp; }

    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] static extern bool NDIlib_initialize();
    [DllImport(Lib)] internal static extern void NDIlib_destroy();
    [DllImport(Lib)] internal static extern IntPtr NDIlib_find_create_v2(ref Find settings);
    [DllImport(Lib)] internal static extern IntPtr NDIlib_find_get_current_sources(IntPtr find, out uint count);
    [DllImport(Lib)] internal static extern void NDIlib_find_destroy(IntPtr find);
    [DllImport(Lib)] internal static extern IntPtr NDIlib_recv_create_v3(ref Receiver settings);
    [DllImport(Lib)] internal static extern int NDIlib_recv_get_no_connections(IntPtr recv);
    [DllImport(Lib)] internal static extern void NDIlib_recv_destroy(IntPtr recv);
    [DllImport(Lib)] internal static extern IntPtr NDIlib_framesync_create(IntPtr recv);
    [DllImport(Lib)] internal static extern void NDIlib_framesync_capture_video(IntPtr sync, ref Video frame, int fieldType);
    [DllImport(Lib)] internal static extern void NDIlib_framesync_free_video(IntPtr sync, ref Video frame);
    [DllImport(Lib)] internal static extern void NDIlib_framesync_capture_audio(IntPtr sync, ref Audio frame, int sampleRate, int channels, int samples);
    [DllImport(Lib)] internal static extern void NDIlib_framesync_free_audio(IntPtr sync, ref Audio frame);
    [DllImport(Lib)] internal static extern void NDIlib_framesync_destroy(IntPtr sync);
    [DllImport(Lib)] internal static extern IntPtr NDIlib_send_create(ref Sender settings);
    [DllImport(Lib)] internal static extern void NDIlib_send_send_video_v2(IntPtr send, ref Video frame);
    [DllImport(Lib)] internal static extern void NDIlib_send_send_audio_v2(IntPtr send, ref Audio frame);
    [DllImport(Lib)] internal static extern void NDIlib_send_destroy(IntPtr send);

    internal static void CheckLayout()
    {
        // Comparing the marshalled sizes with the x64 C sizes stops a 32-bit process or a changed
        // struct before any native call receives a wrong layout.
        if (IntPtr.Size != 8 || Marshal.SizeOf(typeof(Source)) != 16 || Marshal.SizeOf(typeof(Find)) != 24 || Marshal.SizeOf(typeof(Receiver)) != 40 ||
            Marshal.SizeOf(typeof(Video)) != 72 || Marshal.SizeOf(typeof(Audio)) != 56 || Marshal.SizeOf(typeof(Sender)) != 24)
            throw new Exception(L.T("Falsche Architektur oder NDI-Strukturgroessen. x64 erforderlich."));
    }

    internal static string Text(IntPtr text)
    {
        if (text == IntPtr.Zero) return "";
        // Scans for the terminating zero byte to find the length, then decodes the bytes before it
        // as UTF-8.
        int length = 0; while (Marshal.ReadByte(text, length) != 0) length++;
        byte[] bytes = new byte[length]; Marshal.Copy(text, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }

    // Zero-terminated UTF-8 copy for NDI; the caller frees it with Marshal.FreeHGlobal.
    internal static IntPtr Utf8(string text)
    {
        // A null string gives a zero pointer, which Marshal.FreeHGlobal accepts, so callers can
        // free every result without checking it.
        if (text == null) return IntPtr.Zero;
        // The appended null character encodes as the single terminating zero byte.
        byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
        IntPtr result = Marshal.AllocHGlobal(bytes.Length); Marshal.Copy(bytes, 0, result, bytes.Length);
        return result;
    }

    static string Installed()
    {
        // Searches the V6 runtime folder first, then the V5 folder, then the application's own
        // folder; the first folder that holds the DLL wins.
        foreach (string folder in new[] { Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6"), Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V5"), AppDomain.CurrentDomain.BaseDirectory })
            if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, Lib))) return Path.Combine(folder, Lib);
        return null;
    }

    // The import resolves through the process PATH; the chosen runtime's folder goes first.
    static void Initialize(string path)
    {
        // This must happen before NDIlib_initialize, because that first call loads the DLL and
        // every later call reuses it.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Path.GetFullPath(path)) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        bool initialized;
        // A missing, wrong-architecture or incomplete DLL shows up as one of these three
        // exceptions on the first call, and is rethrown with an install hint.
        try { initialized = NDIlib_initialize(); }
        catch (Exception exception) when (exception is DllNotFoundException || exception is BadImageFormatException || exception is EntryPointNotFoundException)
        { throw new Exception(L.T("NDI Runtime konnte nicht geladen werden. Aktuelle x64-Runtime installieren."), exception); }
        if (!initialized) throw new Exception(L.T("NDI-Initialisierung fehlgeschlagen (Runtime/CPU pruefen)."));
    }

    internal static void Load()
    {
        CheckLayout();
        string path = Installed();
        if (path == null)
        {
            MessageBox.Show(L.T("Bitte die offizielle NDI Runtime (x64) installieren. Danach deren Processing.NDI.Lib.x64.dll auswaehlen."), L.T("NDI Runtime fehlt."));
            // The filter lists only files with the exact runtime DLL name.
            using (OpenFileDialog dialog = new OpenFileDialog { Title = L.T("NDI Runtime auswaehlen"), Filter = Lib + "|" + Lib })
            {
                // Cancelling the dialog aborts loading with the missing-runtime error.
                if (dialog.ShowDialog() != DialogResult.OK) throw new Exception(L.T("NDI Runtime fehlt."));
                path = dialog.FileName;
            }
        }
        Initialize(path);
    }

    internal static int Probe(string path)
    {
        try
        {
            CheckLayout();
            // Without an explicit path, the same search as Load is used, but nothing is asked.
            path = path ?? Installed();
            if (path == null || !File.Exists(path)) throw new Exception(L.T("NDI Runtime fehlt."));
            Initialize(path);
            // The library is released again right after it initializes, since the probe only
            // checks that it loads.
            NDIlib_destroy();
            Console.WriteLine("NDI Runtime OK: " + Path.GetFullPath(path));
            return 0;
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }
}

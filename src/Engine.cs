/*
 * Selection is one entry of a source list, and Engine turns one such source into a steady NDI
 * output. Run is meant for a worker thread. It creates a receiver, a frame synchronizer and a
 * sender, then loops until Stop sets the volatile flag. On each pass it takes the newest video
 * frame and scales it through a ScalerRouter only when its timestamp is new. It then sends the
 * router's current buffer, optionally sends the matching audio, and rewrites the status string
 * that other threads read through Status. The finally block frees all native handles and UTF-8
 * strings, however the loop ends.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

// An NDI source as listed by the finder; an item of a signal's source list.
sealed class Selection
{
    internal string Name = "", Url = "";
    internal bool Missing;
    /// <summary>
    /// An empty name is the placeholder item. A Missing entry gets a suffix so that an offline
    /// configured source can be recognised in the list.
    /// </summary>
    public override string ToString() { return Name.Length == 0 ? L.T("-- Kein Signal --") : Missing ? Name + L.T(" (nicht verfuegbar)") : Name; }
}

// Receives one NDI source, keeps it at a fixed size and rate and sends it out again.
sealed class Engine
{
    private readonly Selection source;
    private readonly int width, height, rateN, rateD, mode;
    private readonly string outputName;
    private readonly bool audio;
    private volatile bool stopping;
    private volatile string status = L.T("Startet ...");
    internal string Status { get { return status; } }

    internal Engine(Selection source, int width, int height, int rateN, int rateD, string outputName, bool audio, int processingMode)
    {
        this.source = source; this.width = width; this.height = height; this.rateN = rateN; this.rateD = rateD;
        this.outputName = outputName; this.audio = audio; mode = processingMode;
    }

    internal static Rectangle Fit(int width, int height, float aspect)
    {
        // Fits the largest rectangle of the given aspect into width by height and centres it. For
        // 1280x720 and aspect 4/3 the height of 960 is too tall, so h = 720, w = 960, and the
        // result is (160, 0, 960, 720).
        int w = width, h = (int)Math.Round(width / aspect);
        if (h > height) { h = height; w = (int)Math.Round(height * aspect); }
        return new Rectangle((width - w) / 2, (height - h) / 2, w, h);
    }

    internal void Stop() { stopping = true; }

    internal void Run()
    {
        // Ndi.Utf8 allocates unmanaged copies that must stay alive as long as the receiver and
        // sender exist; they are freed last in the finally block.
        IntPtr name = Ndi.Utf8(source.Name), url = Ndi.Utf8(source.Url), output = Ndi.Utf8(outputName);
        IntPtr receiver = IntPtr.Zero, sync = IntPtr.Zero, sender = IntPtr.Zero;
        ScalerRouter router = null;
        try
        {
            var receiverSettings = new Ndi.Receiver { source = new Ndi.Source { name = name, url = url }, color = 0, bandwidth = 100 };
            receiver = Ndi.NDIlib_recv_create_v3(ref receiverSettings);
            if (receiver == IntPtr.Zero) throw new Exception(L.T("Empfaenger konnte nicht erstellt werden."));
            sync = Ndi.NDIlib_framesync_create(receiver);
            if (sync == IntPtr.Zero) throw new Exception(L.T("FrameSync konnte nicht erstellt werden."));
            var senderSettings = new Ndi.Sender { name = output, clockVideo = true };
            sender = Ndi.NDIlib_send_create(ref senderSettings);
            if (sender == IntPtr.Zero) throw new Exception(L.T("NDI-Ausgang konnte nicht erstellt werden."));
            router = new ScalerRouter(width, height, mode, () => new CpuScaler(width, height), () => new GpuScaler(width, height));
            // This string is for display only; for rateN 30000 and rateD 1001 it reads 29.97.
            string input = null, rate = (rateN / (double)rateD).ToString("0.##", CultureInfo.InvariantCulture);
            long stamp = 0, cadence = 0;
            bool direct = false;
            DateTime changed = DateTime.UtcNow;
            while (!stopping)
            {
                var frame = new Ndi.Video();
                // Framesync returns the latest frame it holds, or null data before any frame has
                // arrived. Each capture is freed in the finally block below, even when a check
                // throws.
                Ndi.NDIlib_framesync_capture_video(sync, ref frame, 1);
                try
                {
                    if (frame.data != IntPtr.Zero)
                    {
                        if (frame.fourCC != Ndi.FourCCBGRX && frame.fourCC != Ndi.FourCCBGRA) throw new Exception(L.T("Unerwartetes NDI-Pixelformat."));
                        if (frame.stride < frame.width * 4) throw new Exception(L.T("Nicht unterstuetzter Bild-Stride."));
                        // Only the very first frame or a new timestamp is scaled. A repeated frame
                        // leaves router.Current as it was, so the last picture is sent again.
                        if (input == null || frame.timestamp != stamp)
                        {
                            router.Render(ref frame);
                            direct = ExactFrameCopy.CanCopy(ref frame, width, height);
                            stamp = frame.timestamp; changed = DateTime.UtcNow;
                        }
                        input = frame.width + "x" + frame.height;
                    }
                }
                finally { Ndi.NDIlib_framesync_free_video(sync, ref frame); }
                // This is sent on every pass, whether or not a new input frame came in. With
                // clockVideo set on the sender, this send paces the loop to the output frame rate.
                var video = new Ndi.Video { width = width, height = height, fourCC = Ndi.FourCCBGRX, rateN = rateN, rateD = rateD, aspect = (float)width / height,
                    format = 1, timecode = Ndi.Synthesize, data = router.Current.Data, stride = router.Current.Stride };
                Ndi.NDIlib_send_send_video_v2(sender, ref video);
                if (audio)
                {
                    // Exactly the samples that belong to this frame, so that no drift builds up.
                    cadence += 48000L * rateD;
                    // For rateN 30000 and rateD 1001, the first frame gets 48048000 / 30000 = 1601
                    // samples with 18000 left over, and the next gets 1602 with 6000 left over.
                    // The total thus stays at 48000 per second. At 25/1 every frame gets exactly
                    // 1920 samples.
                    int samples = (int)(cadence / rateN);
                    cadence %= rateN;
                    var sound = new Ndi.Audio();
                    Ndi.NDIlib_framesync_capture_audio(sync, ref sound, 48000, 2, samples);
                    sound.timecode = Ndi.Synthesize;
                    // Audio is sent only when framesync returned data, but the capture is freed
                    // either way.
                    if (sound.data != IntPtr.Zero) Ndi.NDIlib_send_send_audio_v2(sender, ref sound);
                    Ndi.NDIlib_framesync_free_audio(sync, ref sound);
                }
                // The checks run in order: no frame yet, then no connection, then a timestamp
                // unchanged for over 3 s, and otherwise active.
                string state = input == null ? "Warte auf NDI-Bild; Ausgabe schwarz." :
                    Ndi.NDIlib_recv_get_no_connections(receiver) == 0 ? "Quelle getrennt; letztes Bild bleibt stehen." :
                    (DateTime.UtcNow - changed).TotalSeconds > 3 ? "Seit >3 s kein neuer Bild-Zeitstempel; Bild eventuell eingefroren." : "Signal aktiv.";
                status = L.T("Eingang: ") + (input ?? L.T("noch kein Bild")) + L.T(" | Ausgang: ") + width + "x" + height + " @ " + rate + " | " +
                    (direct ? L.T("Direktkopie (ohne Skalierung)") : router.Description) + " | " + L.T(state);
            }
            // Reached only when Stop ends the loop. A thrown error skips this line and leaves
            // FEHLER plus the message as the final status.
            status = L.T("Bereit.");
        }
        catch (Exception exception) { status = L.T("FEHLER: ") + exception.Message; }
        finally
        {
            // Teardown runs in reverse order of creation, and each handle is checked first because
            // a failure may have stopped creation partway.
            if (router != null) router.Dispose();
            if (sender != IntPtr.Zero) Ndi.NDIlib_send_destroy(sender);
            if (sync != IntPtr.Zero) Ndi.NDIlib_framesync_destroy(sync);
            if (receiver != IntPtr.Zero) Ndi.NDIlib_recv_destroy(receiver);
            Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(url); Marshal.FreeHGlobal(output);
        }
    }
}

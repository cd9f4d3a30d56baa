/*
 * Turns incoming Ndi.Video frames into a fixed-size preview buffer. ScalerRouter owns one CPU
 * scaler and, unless the mode is CPU-only, a GPU scaler, and it publishes the Current buffer of
 * whichever one rendered last. CpuScaler keeps its canvas locked between renders so that Current
 * points at live pixels. It copies frames that already match the canvas through ExactFrameCopy and
 * draws everything else scaled into the rectangle from Engine.Fit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

// Immutable read-only view of the most recently completed preview frame.
sealed class FrameBuffer
{
    internal readonly IntPtr Data;
    internal readonly int Stride;
    internal FrameBuffer(IntPtr data, int stride) { Data = data; Stride = stride; }
}

// Runtime failover wrapper. In Auto mode a GPU fault switches to CPU
// until the router is created again.
sealed class ScalerRouter : IDisposable
{
    private readonly int mode; // 0 Auto, 1 GPU, 2 CPU
    private readonly IFrameScaler cpu;
    private IFrameScaler gpu;
    private string fallback = "";
    internal FrameBuffer Current { get; private set; }
    internal string Description
    {
        // CPU mode reports just "CPU", and a missing GPU reports the recorded fallback reason.
        // Otherwise the GPU scaler's own text is used, prefixed with "Auto -> " in Auto mode.
        get { return mode == 2 ? "CPU" : gpu == null ? "Auto -> CPU (" + L.T(L.Canonical(fallback)) + ")" : (mode == 0 ? "Auto -> " : "") + gpu.Description; }
    }
    internal ScalerRouter(int width, int height, int requestedMode, Func<IFrameScaler> cpuFactory, Func<IFrameScaler> gpuFactory)
    {
        if (requestedMode < 0 || requestedMode > 2) throw new ArgumentOutOfRangeException("requestedMode");
        mode = requestedMode;
        // The CPU scaler is created in every mode, so Current is usable before the first Render
        // and a fallback target exists.
        cpu = cpuFactory(); Current = cpu.Current;
        if (mode == 2) return;
        try { gpu = gpuFactory(); }
        catch (Exception ex)
        {
            // A throwing constructor leaves no object whose Dispose could release the CPU scaler,
            // so it is disposed here before rethrowing.
            if (mode == 1) { cpu.Dispose(); throw new Exception(L.T("GPU-Modus nicht verfuegbar: ") + ex.Message, ex); }
            fallback = L.T("GPU nicht verfuegbar");
        }
    }
    internal void Render(ref Ndi.Video frame)
    {
        if (gpu != null)
        {
            try { gpu.Render(ref frame); Current = gpu.Current; return; }
            catch (Exception ex)
            {
                // In GPU mode the failure propagates and the GPU scaler stays in place. In Auto
                // mode it is dropped for the rest of this router's life and the same frame falls
                // through to the CPU.
                if (mode == 1) throw new Exception(L.T("GPU-Verarbeitung fehlgeschlagen: ") + ex.Message, ex);
                gpu.Dispose(); gpu = null; fallback = L.T("GPU-Fehler; CPU aktiv");
            }
        }
        cpu.Render(ref frame); Current = cpu.Current;
    }
    public void Dispose() { if (gpu != null) { gpu.Dispose(); gpu = null; } cpu.Dispose(); Current = null; }
}

static class ExactFrameCopy
{
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", ExactSpelling = true)]
    private static extern void Move(IntPtr destination, IntPtr source, UIntPtr bytes);

    internal static bool CanCopy(ref Ndi.Video frame, int width, int height)
    {
        // Copying needs BGRX data of exactly the canvas size, rows of at least width * 4 bytes,
        // and an aspect for which Engine.Fit covers the whole canvas; anything else must be
        // scaled.
        if (frame.data == IntPtr.Zero || frame.fourCC != Ndi.FourCCBGRX || frame.width != width || frame.height != height || frame.stride < width * 4) return false;
        float aspect = frame.aspect > 0 ? frame.aspect : (float)frame.width / frame.height;
        return Engine.Fit(width, height, aspect) == new Rectangle(0, 0, width, height);
    }
    internal static void Copy(ref Ndi.Video frame, FrameBuffer target)
    {
        // Checked arithmetic turns an overflowing size or offset into an OverflowException instead
        // of a wrapped pointer.
        int rowBytes = checked(frame.width * 4);
        // With no row padding on either side the frame is one block, so 1920 x 1080 moves 7680 *
        // 1080 bytes at once. With a stride such as 7744 the loop copies 7680 bytes per row and
        // skips the padding.
        if (frame.stride == rowBytes && target.Stride == rowBytes)
        {
            Move(target.Data, frame.data, new UIntPtr(checked((ulong)rowBytes * (ulong)frame.height)));
            return;
        }
        for (int row = 0; row < frame.height; row++)
            Move(IntPtr.Add(target.Data, checked(row * target.Stride)), IntPtr.Add(frame.data, checked(row * frame.stride)), new UIntPtr((uint)rowBytes));
    }
}

// Dependency-free CPU fallback. One reusable 32-bit Bitmap and Graphics are
// retained per scaler.
sealed class CpuScaler : IFrameScaler
{
    private readonly Bitmap canvas;
    private readonly Graphics graphics;
    private BitmapData bits;
    public FrameBuffer Current { get; private set; }
    public string Description { get { return "CPU"; } }
    internal CpuScaler(int width, int height)
    {
        canvas = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        graphics = Graphics.FromImage(canvas);
        graphics.Clear(Color.Black);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        Lock();
    }
    private void Lock()
    {
        bits = canvas.LockBits(new Rectangle(0, 0, canvas.Width, canvas.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
        Current = new FrameBuffer(bits.Scan0, bits.Stride);
    }
    private void Unlock()
    {
        if (bits != null) { canvas.UnlockBits(bits); bits = null; Current = null; }
    }
    public void Render(ref Ndi.Video frame)
    {
        if (ExactFrameCopy.CanCopy(ref frame, canvas.Width, canvas.Height)) { ExactFrameCopy.Copy(ref frame, Current); return; }
        // The canvas is unlocked for drawing and locked again afterwards. Current is null in
        // between, and the new FrameBuffer may carry a different Scan0.
        Unlock();
        // The source bitmap wraps frame.data with the frame's stride. BGRA keeps its alpha, and
        // every other format is read as 32-bit RGB.
        using (var source = new Bitmap(frame.width, frame.height, frame.stride,
            frame.fourCC == Ndi.FourCCBGRA ? PixelFormat.Format32bppArgb : PixelFormat.Format32bppRgb,
            frame.data))
        {
            float aspect = frame.aspect > 0 ? frame.aspect : (float)frame.width / frame.height;
            // Clearing to black leaves bars around the fitted rectangle; for example, 4:3 into
            // 1280 x 720 draws at 160,0 with size 960 x 720.
            graphics.Clear(Color.Black);
            graphics.DrawImage(source, Engine.Fit(canvas.Width, canvas.Height, aspect), 0, 0, frame.width, frame.height, GraphicsUnit.Pixel);
        }
        Lock();
    }
    public void Dispose()
    {
        Unlock(); graphics.Dispose(); canvas.Dispose();
    }
}

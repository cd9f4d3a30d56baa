/*
 * Self-test of GpuScaler in which five scalers at 1280x720 each render a small solid frame, and
 * sampled output pixels are compared with expected colours within a tolerance of 3. The first
 * three scalers check pure red, green and blue. The fourth checks half-transparent white over
 * black, and the fifth a row stride with padding. The first scaler is then reused with a 4:3 frame
 * to check input resizing and the letterbox. Run reports the outcome in a message box and returns
 * 0 or 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Known-pixel checks of the Direct3D 11 path on five GPU contexts at once; needs a GPU.
static class GpuTests
{
    // Renders a frame of one BGRA value per pixel; the padding behind each row is garbage.
    static void Render(GpuScaler scaler, int width, int height, int stride, int fourCC, int pixel)
    {
        var frame = new Ndi.Video { width = width, height = height, stride = stride, fourCC = fourCC, data = Marshal.AllocHGlobal(stride * height) };
        try
        {
            // Pixels inside each row get the test value, and the bytes after width * 4 get a fixed
            // different pattern, so a scaler that read the padding would show a wrong colour.
            for (int offset = 0; offset < stride * height; offset += 4) Marshal.WriteInt32(frame.data, offset, offset % stride < width * 4 ? pixel : 0x5A17C3E1);
            scaler.Render(ref frame);
        }
        finally { Marshal.FreeHGlobal(frame.data); }
    }

    // Expects B, G, R within 3 and an opaque X byte at (x, y).
    static void Expect(GpuScaler scaler, int x, int y, int bgr, string name)
    {
        IntPtr pixel = scaler.Current.Data + y * scaler.Current.Stride + x * 4;
        // bgr holds B in its lowest byte, so 0x336699 expects B 0x99, G 0x66 and R 0x33. The
        // fourth byte must be exactly 255.
        for (int channel = 0; channel < 3; channel++)
            if (Math.Abs(Marshal.ReadByte(pixel, channel) - (bgr >> channel * 8 & 255)) > 3 || Marshal.ReadByte(pixel, 3) != 255)
                throw new Exception(name + ": " + x + "," + y + " = 0x" + Marshal.ReadInt32(pixel).ToString("X8") + ", erwartet 0x" + bgr.ToString("X6"));
    }

    static void Solid(GpuScaler scaler, int bgr, string name)
    {
        // Checks the four corners and the centre of the 1280x720 output.
        foreach (var point in new[] { new[] { 0, 0 }, new[] { 639, 359 }, new[] { 1279, 0 }, new[] { 0, 719 }, new[] { 1279, 719 } })
            Expect(scaler, point[0], point[1], bgr, name);
    }

    internal static void Execute()
    {
        var scalers = new GpuScaler[5];
        try
        {
            for (int n = 0; n < scalers.Length; n++) scalers[n] = new GpuScaler(1280, 720);
            int[] colours = { 0xFF0000, 0x00FF00, 0x0000FF };
            for (int n = 0; n < colours.Length; n++)
            {
                Render(scalers[n], 64, 36, 256, Ndi.FourCCBGRX, colours[n]); // X byte 0: BGRX ignores it
                Solid(scalers[n], colours[n], "Vollfarbe " + n);
            }
            Render(scalers[3], 64, 36, 256, Ndi.FourCCBGRA, unchecked((int)0x80FFFFFF));
            // 0x80FFFFFF is white with alpha 0x80. Premultiplied over black, each channel becomes
            // about 128, which is 0x80 within the tolerance.
            Solid(scalers[3], 0x808080, "Alpha ueber Schwarz");
            // A stride of 288 leaves 32 padding bytes after each 256-byte row of pixels.
            Render(scalers[4], 64, 36, 64 * 4 + 32, Ndi.FourCCBGRX, 0x336699);
            Solid(scalers[4], 0x336699, "Stride mit Auffuellung");
            // 4:3 BGRA into 16:9 after 16:9 BGRX: bars 0..159 and 1120..1279.
            Render(scalers[0], 48, 36, 192, Ndi.FourCCBGRA, unchecked((int)0xFF20C040));
            Expect(scalers[0], 159, 360, 0, "Formatwechsel, Balken links");
            Expect(scalers[0], 1120, 360, 0, "Formatwechsel, Balken rechts");
            foreach (int x in new[] { 160, 640, 1119 }) Expect(scalers[0], x, 360, 0x20C040, "Formatwechsel, Bildmitte");
        }
        finally { foreach (var scaler in scalers) if (scaler != null) scaler.Dispose(); }
    }

    internal static int Run()
    {
        try
        {
            Execute();
            MessageBox.Show(L.T("GPU-Selbsttest bestanden: Shader, Farben, Alpha, Stride, Formatwechsel und fuenf GPU-Kontexte.\r\nDies ersetzt keinen NDI-/Performance-Test."),
                "NDI Signal Stabilizer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception e)
        {
            MessageBox.Show(L.T("GPU-Selbsttest fehlgeschlagen") + ":\r\n" + e.Message, L.T("Selbsttest fehlgeschlagen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

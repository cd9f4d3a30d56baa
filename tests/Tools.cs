/*
 * Drives the ndi-tool program from the runtime directory: it starts senders, lists sources and
 * grabs one picture as a PPM file, whose pixels the tests then index by coordinate. Until polls a
 * condition while pumping window messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The NDI stand-in's tool (stubs/bin/ndi-tool) as a source and as a grabber of outputs.
static class Tools
{
    /// <summary>
    /// Null when the variable is unset; Path.Combine then throws in every helper that uses it.
    /// </summary>
    internal static readonly string Bin = Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6");

    /// <summary>
    /// On a machine named PC, "Engine 720p" becomes "PC (Engine 720p)".
    /// </summary>
    internal static string Listed(string name) { return Environment.MachineName + " (" + name + ")"; }

    internal static Process Send(string name, int width, int height)
    {
        return Process.Start(new ProcessStartInfo(Path.Combine(Bin, "ndi-tool"), "send \"" + name + "\" " + width + " " + height + " 25 1") { UseShellExecute = false });
    }

    internal static string Run(string file, string arguments, out int exitCode)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(); exitCode = process.ExitCode;
            return output;
        }
    }

    // Grabs one picture of an NDI source; returns the tool's line (size, FourCC, rate, audio peak) and the RGB pixels.
    internal static string Grab(string name, out byte[] rgb)
    {
        string file = Path.GetTempFileName(), line;
        try
        {
            int exitCode;
            line = Run(Path.Combine(Bin, "ndi-tool"), "grab \"" + Listed(name) + "\" " + file, out exitCode);
            Assert.Equal(0, exitCode);
            byte[] ppm = File.ReadAllBytes(file);
            int start = 0;
            // Skips the three newline-ended header lines; start stops one byte past the third
            // newline, and the rest is packed RGB.
            for (int newlines = 0; newlines < 3; start++) if (ppm[start] == '\n') newlines++;
            rgb = new byte[ppm.Length - start];
            Array.Copy(ppm, start, rgb, 0, rgb.Length);
        }
        finally { File.Delete(file); }
        return line;
    }

    internal static byte[] Pixel(byte[] rgb, int width, int x, int y)
    {
        // Three bytes per pixel, row-major: (80, 360) at width 1280 starts at (360*1280+80)*3 =
        // 1382640.
        int at = (y * width + x) * 3;
        return new[] { rgb[at], rgb[at + 1], rgb[at + 2] };
    }

    internal static bool Until(Func<bool> done, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        // DoEvents lets window controls update between 20 ms polls; the condition is tested before
        // the deadline.
        while (!done()) { if (DateTime.UtcNow > end) return false; Application.DoEvents(); Thread.Sleep(20); }
        return true;
    }

    internal static void Stop(Process process) { if (!process.HasExited) { process.Kill(); process.WaitForExit(); } }
}

/*
 * Samples this process's CPU share, the whole system's CPU load and a GPU reading about once a
 * second on a timer thread, and keeps the latest values for Summary to show. Each tick turns the
 * change since the previous tick into percentages, so the app and system values stay null until a
 * second sample exists. All fields are guarded by gate, which both Sample and Summary lock. Start
 * must run before any sampling happens. Stop disposes the timer and the GPU meter, and any
 * exception during a tick sets failed until a later tick succeeds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace NdiStabilizer
{
    // Samples this process's CPU share, the whole system's CPU load and the GPU load about once a second.
    internal sealed class LoadMonitor
    {
        private readonly object gate = new object();
        private Timer timer;
        private GpuMeter gpu;
        private bool failed;
        private double? app, system, gpuLoad;
        private double lastCpu;
        private DateTime lastWall;
        private long lastIdle, lastKernel, lastUser;

        internal static double Clamp(double value) { return Math.Max(0.0, Math.Min(100.0, value)); }
        internal static double AppCpu(double cpuSeconds, double wallSeconds, int processors)
        {
            // Example: 0.5 s of CPU over 1 s of wall time on 4 processors gives 0.5 / (1 × 4) ×
            // 100 = 12.5. Zero or negative wall time or processor count yields 0.
            return wallSeconds <= 0 || processors <= 0 ? 0.0 : cpuSeconds / (wallSeconds * processors) * 100.0;
        }
        // Windows counts idle time inside kernel time.
        internal static double SystemCpu(double idle, double kernel, double user)
        {
            double total = kernel + user;
            // Busy time is total minus idle. Example: idle 600, kernel 800, user 200 gives total
            // 1000 and (1000 − 600) / 1000 × 100 = 40. A zero total yields 0.
            return total <= 0 ? 0.0 : (total - idle) / total * 100.0;
        }

        internal string Summary
        {
            get
            {
                lock (gate)
                    return failed ? L.T("Lastanzeige nicht verfuegbar") :
                        "CPU App: " + Format(app) + " | CPU PC: " + Format(system) + " | GPU PC: " + Format(gpuLoad);
            }
        }
        private static string Format(double? value) { return value.HasValue ? Math.Round(value.Value).ToString(CultureInfo.InvariantCulture) + " %" : L.T("n/v"); }

        /// <summary>
        /// Due time 0 runs the first sample at once. A second Start while the timer exists does
        /// nothing.
        /// </summary>
        internal void Start() { lock (gate) if (timer == null) timer = new Timer(delegate { Sample(); }, null, 0, 1000); }

        internal void Stop()
        {
            lock (gate)
            {
                if (timer != null) { timer.Dispose(); timer = null; }
                if (gpu != null) { gpu.Dispose(); gpu = null; }
            }
        }

        private void Sample()
        {
            lock (gate)
            {
                // A callback can already be waiting on the lock when Stop runs, and the null timer
                // tells it to do nothing.
                if (timer == null) return;
                try
                {
                    // The meter is created lazily on the timer thread. After Stop clears it, the
                    // next Start creates a fresh one.
                    if (gpu == null) { gpu = new GpuMeter(); gpu.EnsureOpen(); }
                    gpuLoad = gpu.Sample();
                    DateTime wall = DateTime.UtcNow;
                    double cpu;
                    using (Process process = Process.GetCurrentProcess()) cpu = process.TotalProcessorTime.TotalSeconds;
                    long idle, kernel, user;
                    bool times = GetSystemTimes(out idle, out kernel, out user);
                    // A default lastWall means there is no earlier sample, so no rate can be
                    // derived yet.
                    app = lastWall != default(DateTime) ? Clamp(AppCpu(cpu - lastCpu, (wall - lastWall).TotalSeconds, Environment.ProcessorCount)) : (double?)null;
                    system = times && lastKernel != 0 ? Clamp(SystemCpu(idle - lastIdle, kernel - lastKernel, user - lastUser)) : (double?)null;
                    lastCpu = cpu; lastWall = wall;
                    // lastKernel = 0 marks the system baseline as missing, so a failed
                    // GetSystemTimes call makes the next tick report null instead of differencing
                    // against stale totals.
                    if (times) { lastIdle = idle; lastKernel = kernel; lastUser = user; } else lastKernel = 0;
                    failed = false;
                }
                catch (Exception) { failed = true; }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    }
}

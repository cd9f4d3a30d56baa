/*
 * Exercises ScalerRouter with a counting fake scaler in each processing mode (0 Auto, 1 GPU, 2
 * CPU). It checks which factory is called, where frames are rendered, how construction and runtime
 * failures are handled, and that the router disposes the scalers it owns. Each scenario builds
 * fresh fakes, and the first failed Check throws and ends the run.
 */
using System;

static class RouterTests
{
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }

    internal static void Run()
    {
        var frame = new Ndi.Video();
        var cpu = new Fake(); var gpu = new Fake(); int opens = 0;
        // The GPU factory lambda increments opens, so a count of zero proves CPU mode never
        // invoked it.
        using (var router = new ScalerRouter(4, 4, 2, () => cpu, () => { opens++; return gpu; }))
        {
            router.Render(ref frame);
            Check(opens == 0 && cpu.Renders == 1 && gpu.Renders == 0, "CPU-Modus darf kein GPU-Geraet oeffnen.");
        }
        Check(cpu.Disposed, "CPU-Ressourcenfreigabe");
        cpu = new Fake();
        using (var router = new ScalerRouter(4, 4, 0, () => cpu, () => { throw new Exception("Keine Hardware"); }))
        {
            router.Render(ref frame);
            Check(cpu.Renders == 1 && router.Description.StartsWith("Auto -> CPU"), "Auto: Initialisierungs-Fallback");
        }
        cpu = new Fake(); bool failed = false;
        // With a failing GPU factory in GPU mode the constructor itself must throw, and it must
        // dispose the CPU scaler it had already created.
        try { using (new ScalerRouter(4, 4, 1, () => cpu, () => { throw new Exception("Keine Hardware"); })) { } }
        catch (Exception) { failed = true; }
        Check(failed && cpu.Disposed, "GPU-Modus: Initialisierungsfehler und Ressourcenfreigabe");

        cpu = new Fake(); gpu = new Fake();
        using (var router = new ScalerRouter(4, 4, 0, () => cpu, () => gpu))
        {
            router.Render(ref frame);
            Check(cpu.Renders == 0 && gpu.Renders == 1 && router.Description.StartsWith("Auto -> GPU"), "Auto: GPU-Pfad");
            gpu.Fail = true;
            // The first call reaches the GPU fake and throws, raising its count to 2. The router
            // disposes it and renders that frame on CPU, and the second call goes straight to CPU,
            // so both counts end at 2.
            router.Render(ref frame); router.Render(ref frame);
            Check(gpu.Disposed && gpu.Renders == 2 && cpu.Renders == 2 && router.Description.StartsWith("Auto -> CPU"), "Auto: Laufzeit-Fallback bleibt bis Neustart aktiv");
        }

        cpu = new Fake(); gpu = new Fake { Fail = true }; failed = false;
        using (var router = new ScalerRouter(4, 4, 1, () => cpu, () => gpu))
        {
            try { router.Render(ref frame); } catch (Exception) { failed = true; }
            Check(failed && cpu.Renders == 0, "GPU-Modus darf Laufzeitfehler nicht als CPU-Betrieb verbergen.");
        }
        Check(cpu.Disposed && gpu.Disposed, "GPU-Modus: Ressourcenfreigabe");
    }

    private sealed class Fake : IFrameScaler
    {
        internal bool Disposed, Fail;
        internal int Renders;
        public FrameBuffer Current { get { return new FrameBuffer(new IntPtr(123), 4); } }
        public string Description { get { return "GPU (Test)"; } }
        /// <summary>
        /// Counts before throwing, so a failed call still shows in Renders.
        /// </summary>
        public void Render(ref Ndi.Video frame) { Renders++; if (Fail) throw new Exception("Simulierter Geraeteverlust"); }
        public void Dispose() { Disposed = true; }
    }
}

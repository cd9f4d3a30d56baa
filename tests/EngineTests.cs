/*
 * Runs the engine on a background thread against sources started with the test tool, then grabs
 * its named output and checks size, rate, pixels and Engine.Status. The cases cover scaling with
 * side bars and audio, an unscaled copy, black output before a source and a held last picture
 * after it, and GPU mode ending on its own.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

public class EngineTests
{
    static Engine Start(string source, string output, bool audio, int mode, out Thread worker)
    {
        // The source name is wrapped by Tools.Listed, and the output name gets the prefix under
        // which the tests later grab it; the size and rate are the ones checked in the grabbed
        // line.
        Engine engine = new Engine(new Selection { Name = Tools.Listed(source) }, 1280, 720, 25, 1, "NDI Signal Stabilizer - " + output, audio, mode);
        // A background thread cannot keep the test process alive if the engine fails to stop.
        worker = new Thread(engine.Run) { IsBackground = true };
        worker.Start();
        return engine;
    }

    static void StopAndJoin(Engine engine, Thread worker)
    {
        engine.Stop();
        // Status is the failure message, so a hang shows the engine's last state.
        Assert.True(worker.Join(5000), engine.Status);
        Assert.Equal(L.T("Bereit."), engine.Status);
    }

    [Fact]
    public void ScalesA4To3SourceInto720pWithBarsAndAudio()
    {
        Process source = Tools.Send("Engine 4zu3", 640, 480);
        try
        {
            Thread worker;
            Engine engine = Start("Engine 4zu3", "Test 4zu3", true, 2, out worker);
            Assert.True(Tools.Until(() => engine.Status.EndsWith(L.T("Signal aktiv.")), 15), engine.Status);
            byte[] input, output;
            Tools.Grab("Engine 4zu3", out input);
            string line = Tools.Grab("NDI Signal Stabilizer - Test 4zu3", out output);
            Assert.StartsWith("1280x720 BGRX 25/1", line);
            // The last field of the line is the audio peak; the substring keeps its leading space,
            // which double.Parse accepts.
            Assert.True(double.Parse(line.Substring(line.LastIndexOf(' ')), System.Globalization.CultureInfo.InvariantCulture) > 0.1, line);
            // A 640x480 picture scales by 720 / 480 = 1.5 to 960x720, centred with 160-pixel black
            // bars on each side, so x = 80 and x = 1200 must be black.
            Assert.Equal(new byte[3], Tools.Pixel(output, 1280, 80, 360));
            Assert.Equal(new byte[3], Tools.Pixel(output, 1280, 1200, 360));
            // 8 colour bars of 80 pixels become bars of 120 pixels between x = 160 and 1120.
            for (int bar = 0; bar < 8; bar++)
            {
                // Samples each bar's centre at half height: input (bar*80+40, 240) maps to output
                // (160+bar*120+60, 360), and each channel may differ by up to 3.
                byte[] expected = Tools.Pixel(input, 640, bar * 80 + 40, 240), actual = Tools.Pixel(output, 1280, 160 + bar * 120 + 60, 360);
                for (int c = 0; c < 3; c++) Assert.InRange(actual[c], expected[c] - 3, expected[c] + 3);
            }
            StopAndJoin(engine, worker);
        }
        finally { Tools.Stop(source); }
    }

    [Fact]
    public void CopiesASourceOfTheOutputSizeUnchanged()
    {
        Process source = Tools.Send("Engine 720p", 1280, 720);
        try
        {
            Thread worker;
            Engine engine = Start("Engine 720p", "Test 720p", false, 2, out worker);
            Assert.True(Tools.Until(() => engine.Status.EndsWith(L.T("Signal aktiv.")), 15), engine.Status);
            Assert.Contains(L.T("Direktkopie (ohne Skalierung)"), engine.Status);
            byte[] input, output;
            Tools.Grab("Engine 720p", out input);
            Tools.Grab("NDI Signal Stabilizer - Test 720p", out output);
            Assert.Equal(input, output);
            StopAndJoin(engine, worker);
        }
        finally { Tools.Stop(source); }
    }

    [Fact]
    public void SendsBlackBeforeTheSourceAndHoldsItsLastPictureAfterIt()
    {
        Thread worker;
        Engine engine = Start("Engine spaet", "Test spaet", false, 0, out worker);
        Assert.True(Tools.Until(() => engine.Status.EndsWith(L.T("Warte auf NDI-Bild; Ausgabe schwarz.")), 10), engine.Status);
        Assert.Contains("Auto -> CPU (" + L.T("GPU nicht verfuegbar") + ")", engine.Status);
        byte[] output;
        Tools.Grab("NDI Signal Stabilizer - Test spaet", out output);
        Assert.All(output, value => Assert.Equal(0, value));
        Process source = Tools.Send("Engine spaet", 640, 360);
        try { Assert.True(Tools.Until(() => engine.Status.EndsWith(L.T("Signal aktiv.")), 15), engine.Status); }
        finally { Tools.Stop(source); }
        Assert.True(Tools.Until(() => engine.Status.EndsWith(L.T("Quelle getrennt; letztes Bild bleibt stehen.")), 10), engine.Status);
        Tools.Grab("NDI Signal Stabilizer - Test spaet", out output);
        // A 640x360 source scales by exactly 2 to fill 1280x720, so x = 40 lies inside the held
        // picture and must not be black.
        Assert.Equal(new byte[] { 191, 191, 191 }, Tools.Pixel(output, 1280, 40, 360));
        StopAndJoin(engine, worker);
    }

    [Fact]
    public void GpuModeEndsWithAnErrorWhereThereIsNoGpu()
    {
        Thread worker;
        Engine engine = Start("Engine GPU", "Test GPU", false, 1, out worker);
        // No Stop call here: in GPU mode the engine is expected to finish Run by itself within 10
        // s.
        Assert.True(worker.Join(10000));
        Assert.StartsWith(L.T("FEHLER: ") + L.T("GPU-Modus nicht verfuegbar: "), engine.Status);
    }
}

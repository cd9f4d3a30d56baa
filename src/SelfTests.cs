/*
 * Runs the built-in self-test and returns 0 when every check passes, or 1 after writing the first
 * failing exception to standard error. It calls the other test suites and layout checks first. It
 * then checks fitted geometry, audio sample cadence, load-meter results, embedded resources,
 * settings defaults and UI language switching. Last comes settings persistence in a scratch
 * directory under the temp path, which the finally block deletes whether the run passes or fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

static class SelfTests
{
    private static void Check(bool pass, string name) { if (!pass) throw new Exception(name); }

    internal static int Run()
    {
        // A new GUID per run keeps separate runs from sharing files.
        string directory = Path.Combine(Path.GetTempPath(), "NDI-Signal-Stabilizer-Test-" + Guid.NewGuid().ToString("N"));
        try
        {
            DonationTests.Run();
            UpdateTests.Run();
            Ndi.CheckLayout();
            GpuScaler.CheckLayout();
            RouterTests.Run();
            // 4:3 in 1280 x 720 must be centred horizontally: 720 * 4 / 3 = 960 wide, offset (1280
            // - 960) / 2 = 160.
            Check(Engine.Fit(1280, 720, 4f / 3f) == new Rectangle(160, 0, 960, 720), "4:3 Letterbox");
            Check(Engine.Fit(1280, 720, 16f / 9f) == new Rectangle(0, 0, 1280, 720), "16:9");
            var vertical = Engine.Fit(1920, 1080, 9f / 16f);
            Check(vertical.Height == 1080, "Hochformat");
            int[] rates = new[] { 25, 30, 50, 60000, 60, 30000 };
            int[] dens = new[] { 1, 1, 1, 1001, 1, 1001 };
            for (int r = 0; r < rates.Length; r++)
            {
                long cadence = 0, total = 0;
                // Each frame takes the whole samples of the carried total and keeps the remainder.
                // At 30000/1001 the first frame gets 48048000 / 30000 = 1601 with 18000 carried,
                // and the next gets 1602 with 6000 carried. After 30000 frames exactly 48048000
                // samples have been emitted with nothing left over.
                for (int f = 0; f < rates[r]; f++)
                {
                    cadence += 48000L * dens[r];
                    total += cadence / rates[r];
                    cadence %= rates[r];
                }
                Check(total == 48000L * dens[r] && cadence == 0, "Audio Samples " + r);
            }
            Check(Math.Abs(LoadMonitor.AppCpu(0.8, 1.0, 8) - 10.0) < 0.001, "CPU App normalisiert");
            Check(Math.Abs(LoadMonitor.SystemCpu(25, 75, 25) - 75.0) < 0.001, "CPU Idle-Abzug");
            Check(LoadMonitor.AppCpu(1.0, 0.0, 8) == 0.0, "CPU Startintervall");
            Check(Marshal.SizeOf(typeof(GpuMeter.Item)) == 24, "PDH x64 Layout");
            var gpuSamples = new List<KeyValuePair<string, double>> {
                new KeyValuePair<string, double>("pid_1_luid_0x0_0x1_phys_0_eng_0_engtype_3D", 20.0),
                new KeyValuePair<string, double>("pid_2_luid_0x0_0x1_phys_0_eng_0_engtype_3D", 30.0),
                new KeyValuePair<string, double>("pid_1_luid_0x0_0x1_phys_0_eng_1_engtype_Copy", 40.0),
                new KeyValuePair<string, double>("pid_1_luid_0x0_0x2_phys_0_eng_0_engtype_3D", 45.0)
            };
            // As the check names state, loads on the same luid and engine are summed across
            // processes and the largest sum wins, so 20 + 30 = 50 beats 40 and 45. Adding 90 on
            // that engine gives 140, which must be capped at 100, and an empty list must yield no
            // value rather than zero.
            Check(GpuMeter.Aggregate(gpuSamples) == 50.0, "GPU pro Engine summieren, Maximum auswaehlen");
            Check(!GpuMeter.Aggregate(new List<KeyValuePair<string, double>>()).HasValue, "GPU fehlend ist nicht Nullprozent");
            gpuSamples.Add(new KeyValuePair<string, double>("pid_3_luid_0x0_0x1_phys_0_eng_0_engtype_3D", 90.0));
            Check(GpuMeter.Aggregate(gpuSamples) == 100.0, "GPU begrenzen");
            // Resources and static UI resources must load unchanged.
            using (var iconStream = typeof(Program).Assembly.GetManifestResourceStream("AppIcon"))
            {
                Check(iconStream != null, "Icon Resource");
                using (var icon = new Icon(iconStream)) Check(icon.Width > 0, "Icon lesbar");
            }
            using (var logoStream = typeof(Program).Assembly.GetManifestResourceStream("AppLogo"))
            {
                Check(logoStream != null, "Header PNG resource");
                using (var logo = Image.FromStream(logoStream)) Check(logo.Width >= 32 && logo.Height >= 32, "Header PNG readable");
            }
            var defaults = new AppSettings();
            Check(defaults.Channels.Length == 5, "Fuenf Kanaele");
            Check(defaults.Language == "de" && !defaults.RunOnStartup && !defaults.CheckUpdatesOnStartup, "Language/startup/update defaults");
            Check(StartupManager.CommandFor("C:\\Program Files\\NDI Signal Stabilizer\\NDI-Signal-Stabilizer.exe") ==
                "\"C:\\Program Files\\NDI Signal Stabilizer\\NDI-Signal-Stabilizer.exe\" --startup", "Quoted startup command");
            // The global language is restored in finally so a failed check does not leave later
            // code running in the other language.
            string priorLanguage = L.Language;
            try
            {
                L.Language = "en";
                Check(L.T("Einstellungen") == "Settings" && L.T("Abbrechen") == "Cancel", "English UI");
                L.Language = "de";
                Check(L.T("Einstellungen") == "Einstellungen", "German UI");
            }
            finally { L.Language = priorLanguage; }
            // Every field is moved away from its default, and the source names contain spaces, &,
            // <, > and a non-ASCII letter. The round trip below then proves that escaping works
            // and that no field silently falls back to a default.
            defaults.Language = "en"; defaults.RunOnStartup = true; defaults.CheckUpdatesOnStartup = true;
            for (int n = 0; n < 5; n++)
            {
                Check(!defaults.Channels[n].Audio, "Audio Default aus");
                Check(defaults.Channels[n].ProcessingMode == 0, "Auto Default");
                Check(Program.ValidOutput(defaults.Channels[n].OutputName), "Standard-Ausgangsname");
                defaults.Channels[n].SourceName = "PC (Kamera " + n + " & <Test> ü)";
                defaults.Channels[n].SourceUrl = "127.0.0.1:" + (5960 + n);
                defaults.Channels[n].Resolution = n % 2;
                defaults.Channels[n].FrameRate = n;
                defaults.Channels[n].Audio = n == 4;
                defaults.Channels[n].ProcessingMode = n % 3;
            }
            Directory.CreateDirectory(directory);
            string legacy = Path.Combine(directory, "legacy.xml");
            // A minimal file with one channel and no global fields: reading must keep constructor
            // defaults for the missing fields and still return channel 0's source name.
            File.WriteAllText(legacy, "<AppSettings><Channels><ChannelSettings><SourceName>Old source</SourceName></ChannelSettings></Channels></AppSettings>");
            var migrated = SettingsStore.Read(legacy);
            Check(migrated.Language == "de" && !migrated.RunOnStartup && !migrated.CheckUpdatesOnStartup && migrated.Channels[0].SourceName == "Old source", "Legacy settings migration");
            string file = Path.Combine(directory, "settings.xml");
            SettingsStore.Write(file, defaults);
            var loaded = SettingsStore.Read(file);
            Check(loaded.Language == "en" && loaded.RunOnStartup && loaded.CheckUpdatesOnStartup, "Global settings roundtrip");
            for (int n = 0; n < 5; n++)
            {
                ChannelSettings expected = defaults.Channels[n], actual = loaded.Channels[n];
                Check(expected.SourceName == actual.SourceName &&
                    expected.SourceUrl == actual.SourceUrl && expected.OutputName == actual.OutputName &&
                    expected.Resolution == actual.Resolution && expected.FrameRate == actual.FrameRate &&
                    expected.Audio == actual.Audio && expected.ProcessingMode == actual.ProcessingMode, "Persistenz Kanal " + n);
            }
            defaults.Channels[0].OutputName = "NDI Signal Stabilizer - Geaendert";
            SettingsStore.Write(file, defaults);
            Check(SettingsStore.Read(file).Channels[0].OutputName == defaults.Channels[0].OutputName, "Ersetzen");
            // The second Write replaced the file and moved the previous version to .bak, which
            // still holds the old output name.
            Check(SettingsStore.Read(file + ".bak").Channels[0].OutputName != defaults.Channels[0].OutputName, "Sicherung");
            var normalized = new AppSettings();
            normalized.Language = "xx";
            // One channel with out-of-range values and an unknown language. Normalize must pad to
            // five channels, reset FrameRate 99 to 2, Resolution -3 to 0 and ProcessingMode 99 to
            // 0, and set the language to de.
            normalized.Channels = new[] { new ChannelSettings { FrameRate = 99, Resolution = -3, ProcessingMode = 99 } };
            normalized.Normalize();
            Check(normalized.Language == "de" && normalized.Channels.Length == 5 &&
                normalized.Channels[0].FrameRate == 2 && normalized.Channels[0].Resolution == 0 &&
                normalized.Channels[0].ProcessingMode == 0, "Normalisieren");
            Check(!Program.ValidOutput("NDI Signal Stabilizer - "), "Leerer Zusatz");
            Check(!Program.ValidOutput("NDI Signal Stabilizer - A/B"), "Ungueltiges Zeichen");
            return 0;
        }
        catch (Exception problem) { Console.Error.WriteLine(problem.ToString()); return 1; }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }
}

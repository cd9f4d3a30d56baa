/*
 * Tests the main window, a channel view and the settings window through their real controls:
 * buttons are found by their L.T text and clicked, fields are set directly, and results are read
 * from controls, the settings file, the current user's Run registry key and the NDI source list.
 * The load monitor check only matches its summary text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Depth-first: each child comes before its own descendants; root itself is not included.
    /// </summary>
    static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))); }
    /// <summary>
    /// Single throws unless exactly one button carries the translated text.
    /// </summary>
    static void Click(Control root, string text) { All(root).OfType<Button>().Single(button => button.Text == L.T(text)).PerformClick(); }

    [Fact]
    public void MainWindowListsSourcesAndStartsAndStopsASignal()
    {
        Process source = Tools.Send("Fenster Quelle", 320, 180);
        try
        {
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                // The channel views sit in a private field, read by reflection.
                var channels = (ChannelView[])typeof(MainWindow).GetField("channels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                Func<ChannelView, object> listed = channel => channel.Sources.Items.Cast<object>().FirstOrDefault(item => item.ToString() == Tools.Listed("Fenster Quelle"));
                // Waits until every channel's list holds the test source, not just the first.
                Assert.True(Tools.Until(() => channels.All(channel => listed(channel) != null), 15));
                channels[0].Sources.SelectedItem = listed(channels[0]);
                Click(window, "Alle starten");
                int exitCode;
                // The output appears in the tool's list under the program's prefix and the name
                // Signal 1.
                Assert.True(Tools.Until(() => Tools.Run(Path.Combine(Tools.Bin, "ndi-tool"), "list", out exitCode).Contains(Tools.Listed("NDI Signal Stabilizer - Signal 1")), 15));
                Assert.True(Tools.Until(() => channels[0].Status.Text.EndsWith(L.T("Signal aktiv.")), 15), channels[0].Status.Text);
                foreach (ChannelView channel in channels)
                    Assert.DoesNotContain(channel.Sources.Items.Cast<object>(), item => item.ToString().Contains("(NDI Signal Stabilizer - "));
                Click(window, "Alle stoppen");
                Assert.True(Tools.Until(() => channels[0].Worker == null, 10));
                Assert.Equal(L.T("Bereit."), channels[0].Status.Text);
                window.Close();
            }
        }
        finally { Tools.Stop(source); }
    }

    [Fact]
    public void AnAbsentConfiguredSourceStaysListedAndSelected()
    {
        int changes = 0;
        ChannelSettings config = new ChannelSettings { SourceName = "PC (Weg)", SourceUrl = "/tmp/weg.ndi" };
        ChannelView view = new ChannelView(new Panel(), 0, config, () => changes++, channel => { });
        view.UpdateSources(new List<Selection> { new Selection { Name = "PC (Da)", Url = "/tmp/da.ndi" } });
        // The missing configured source follows the placeholder and the available ones, marked
        // with the translated suffix.
        Assert.Equal(new[] { L.T("-- Kein Signal --"), "PC (Da)", "PC (Weg)" + L.T(" (nicht verfuegbar)") }, view.Sources.Items.Cast<object>().Select(item => item.ToString()));
        Assert.Same(view.Sources.Items[2], view.Sources.SelectedItem);
        // Showing it must not count as a change or rewrite the stored name and path.
        Assert.True(changes == 0 && config.SourceName == "PC (Weg)" && config.SourceUrl == "/tmp/weg.ndi");
    }

    static object RunValue()
    {
        // Null when either the key or the value is absent.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return key == null ? null : key.GetValue("NDI Signal Stabilizer");
    }

    static void Save(AppSettings settings, bool english, bool startup, bool updates)
    {
        using (SettingsWindow window = new SettingsWindow(settings))
        {
            window.Show();
            window.Controls.OfType<ComboBox>().Single().SelectedIndex = english ? 1 : 0;
            // Boxes are taken in Controls order: first run on startup, then the update check.
            CheckBox[] boxes = window.Controls.OfType<CheckBox>().ToArray();
            boxes[0].Checked = startup; boxes[1].Checked = updates;
            Click(window, "Speichern");
            Assert.Equal(DialogResult.OK, window.DialogResult);
        }
    }

    [Fact]
    public void SettingsWindowSavesLanguageStartupAndUpdateCheck()
    {
        try
        {
            AppSettings settings = new AppSettings();
            Save(settings, true, true, true);
            AppSettings stored = SettingsStore.Read(SettingsStore.FilePath);
            Assert.True(stored.Language == "en" && stored.RunOnStartup && stored.CheckUpdatesOnStartup);
            // Turning startup on writes the command for the test assembly's path into the Run key.
            Assert.Equal(StartupManager.CommandFor(typeof(Program).Assembly.Location), RunValue());
            Save(settings, true, false, true);
            // Saving with startup off removes the value again.
            Assert.Null(RunValue());
        }
        finally { File.Delete(SettingsStore.FilePath); }
    }

    [Fact]
    public void LoadMonitorShowsCpuNumbersAndNoGpu()
    {
        LoadMonitor monitor = new LoadMonitor();
        monitor.Start();
        try
        {
            string pattern = "^CPU App: [0-9]+ % \\| CPU PC: [0-9]+ % \\| GPU PC: " + Regex.Escape(L.T("n/v")) + "$";
            // Waits up to 5 s, since the summary may not match the pattern at first.
            Assert.True(Tools.Until(() => Regex.IsMatch(monitor.Summary, pattern), 5), monitor.Summary);
        }
        finally { monitor.Stop(); }
    }
}

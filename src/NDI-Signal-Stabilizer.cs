/*
 * Runs five NDI relay channels from a Windows Forms window, each channel driven by an Engine on
 * its own background thread, together with the program entry point and a 1080p confirmation
 * dialog. Main handles the command-line tool modes first, then uses a named mutex to stop a second
 * instance before it runs the window. The window loads settings and sets up the NDI library and a
 * source finder only once it is shown. After that, a 500 ms timer polls the worker threads, copies
 * engine status into the UI and rescans sources every fourth tick. Setting changes are saved
 * through a 700 ms debounce timer, and closing waits until every worker thread has ended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

sealed class MainWindow : Form
{
    /// <summary>
    /// Fixed at five entries; the constructor fills them from settings.Channels[0..4], so the
    /// loaded settings must hold at least five channels.
    /// </summary>
    readonly ChannelView[] channels = new ChannelView[5];
    readonly Timer timer = new Timer();
    readonly Timer saveTimer = new Timer();
    readonly ToolTip loadTip = new ToolTip { ShowAlways = true, AutoPopDelay = 22000, InitialDelay = 250, ReshowDelay = 100 };
    readonly LoadMonitor loadMonitor = new LoadMonitor();
    readonly Label loadLabel, message;
    readonly Button allStart, refresh;
    readonly ThemeButton allStop;
    /// <summary>
    /// finder is the native finder handle: it stays zero until Shown succeeds and is reset after it
    /// is destroyed. initialized makes NDIlib_destroy run at most once. closing is set by the first
    /// close attempt, and dirty marks changes not yet written.
    /// </summary>
    IntPtr finder; Stream iconStream; bool initialized, closing, dirty;
    /// <summary>
    /// Counts status-timer ticks so that sources are rescanned on every fourth tick.
    /// </summary>
    readonly AppSettings settings; int ticks;

    internal MainWindow()
    {
        string error;
        // Any load error text is shown later in the message label.
        settings = SettingsStore.Load(out error);
        L.Language = settings.Language;
        Text = "NDI Signal Stabilizer | " + UpdateChecker.CurrentVersion.ToString(3);
        iconStream = typeof(Program).Assembly.GetManifestResourceStream("AppIcon");
        // The stream stays in a field and is disposed in FormClosed, after the icon.
        if (iconStream != null) Icon = new Icon(iconStream, new Size(32, 32));
        // Height is capped at 920 and otherwise leaves 70 px of the primary screen's working area
        // free.
        ClientSize = new Size(1080, Math.Min(920, Screen.PrimaryScreen.WorkingArea.Height - 70));
        MinimumSize = new Size(1080, 580);
        Font = new Font("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterScreen;
        Panel top = new Panel { Dock = DockStyle.Top, Height = 124 }; Controls.Add(top);
        Label title = new Label { Text = "NDI Signal Stabilizer", Name="appTitle" };
        title.Font = new Font("Segoe UI", 22, FontStyle.Bold); title.SetBounds(68, 16, 950, 48); top.Controls.Add(title);
        PictureBox brandIcon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        brandIcon.SetBounds(18, 25, 34, 34);
        // Copying into a new Bitmap lets the resource stream and the decoded image be disposed at
        // once; the copy is disposed in FormClosed.
        using (var logoStream = typeof(Program).Assembly.GetManifestResourceStream("AppLogo")) if (logoStream != null) using (var logo = Image.FromStream(logoStream)) brandIcon.Image = new Bitmap(logo);
        top.Controls.Add(brandIcon);
        FormClosed += delegate { if (brandIcon.Image != null) brandIcon.Image.Dispose(); };
        Label hint = new Label { Name="appSubtitle", Text="Fuenf NDI-Signale mit stabiler Aufloesung", Font = new Font("Segoe UI", 9) };
        hint.SetBounds(20, 62, 1000, 24);
        top.Controls.Add(hint);
        Button settingsButton = new ThemeButton { Text = "Einstellungen" };
        settingsButton.SetBounds(18, 89, 165, 30);
        top.Controls.Add(settingsButton);
        settingsButton.Click += delegate { OpenSettings(); };
        allStart = new ThemeButton { Text = L.T("Alle starten"), Enabled = false };
        allStart.SetBounds(195, 89, 150, 30);
        top.Controls.Add(allStart);
        allStop = new ThemeButton { Text = L.T("Alle stoppen"), Enabled = false };
        allStop.SetBounds(357, 89, 150, 30);
        top.Controls.Add(allStop);
        refresh = new ThemeButton { Text = L.T("Quellen aktualisieren"), Enabled = false };
        refresh.SetBounds(519, 89, 220, 30);
        top.Controls.Add(refresh);
        Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 48 }; Controls.Add(bottom);
        message = new Label { Text = L.T(L.Canonical(error)), Tag = "dynamic", Font = new Font("Segoe UI", 9) };
        message.SetBounds(18, 0, 1030, 22);
        bottom.Controls.Add(message);
        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 25 };
        bottom.Controls.Add(footer);
        Label copyright = new Label { Name="copyright", Text = "© by Lena Beispiel", TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Right, Width = 270 };
        footer.Controls.Add(copyright);
        loadLabel = new Label { Name = "loadLabel", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0), Font = new Font("Segoe UI", 9), Tag = "dynamic" };
        loadLabel.Text = loadMonitor.Summary;
        footer.Controls.Add(loadLabel); loadLabel.BringToFront();
        UpdateLoadTip();
        FormClosed += delegate { loadMonitor.Stop(); loadTip.Dispose(); if (Icon!=null) Icon.Dispose(); if (iconStream!=null) iconStream.Dispose(); };
        Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AutoScrollMinSize = new Size(1050, 740) }; Controls.Add(scroll); scroll.BringToFront();
        // Each channel gets Changed for debounced saving and Toggle for its start/stop button.
        for (int i = 0; i < 5; i++) channels[i] = new ChannelView(scroll, i, settings.Channels[i], Changed, Toggle);
        refresh.Click += delegate { RefreshSources(); };
        allStop.Click += delegate { foreach (var channel in channels) channel.Stop(); };
        allStart.Click += delegate { StartAll(); };
        // NDI setup waits until the window is shown, so a failure can show a message and close the
        // window. It is async because the optional update check is awaited.
        Shown += async delegate
        {
            try
            {
                Ndi.Load();
                initialized = true;
                Ndi.Find find = new Ndi.Find { local = true };
                finder = Ndi.NDIlib_find_create_v2(ref find);
                // A zero handle becomes an exception so that the catch below reports it and closes
                // the window.
                if (finder == IntPtr.Zero) throw new Exception(L.T("NDI-Suche konnte nicht gestartet werden."));
                // Refresh and start-all stay disabled until a finder exists.
                RefreshSources(); refresh.Enabled = allStart.Enabled = true;
                loadMonitor.Start(); timer.Start();
                if (settings.CheckUpdatesOnStartup) await UpdateChecker.CheckAsync(this, true);
            }
            catch (Exception exception) { MessageBox.Show(exception.Message, L.T("Start fehlgeschlagen")); Close(); }
        };
        // One-shot debounce: Tick stops the timer before saving, so a burst of Changed calls leads
        // to one write 700 ms after the last call.
        saveTimer.Interval = 700;
        saveTimer.Tick += delegate { saveTimer.Stop(); SaveSettings(); };
        timer.Interval = 500;
        timer.Tick += delegate
        {
            loadLabel.Text = loadMonitor.Summary;
            bool anyWorker = false;
            foreach (ChannelView channel in channels)
            {
                if (channel.Worker != null)
                {
                    channel.Status.Text = channel.Engine.Status;
                    // A finished thread is cleared and its channel UI reset; a live one keeps
                    // anyWorker true.
                    if (!channel.Worker.IsAlive) { channel.Worker = null; channel.SetRunning(false); }
                    else anyWorker = true;
                }
            }
            UpdateStopAll();
            // While closing, the timer calls Close again once no worker is left. That second
            // FormClosing then finds nothing alive and frees the native resources.
            if (closing && !anyWorker) { Close(); return; }
            // With a 500 ms interval, ticks 4, 8, 12 … rescan about every 2 s; no rescans happen
            // while closing.
            if (!closing && (++ticks % 4) == 0) RefreshSources();
        };
        L.Apply(this); Theme.Apply(this);
        // The first close attempt flushes pending settings, asks every live worker to stop and
        // cancels the close while any thread is still alive. Only when none remain are the timer
        // stopped and the finder and then the library released.
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (!closing) { saveTimer.Stop(); SaveSettings(); }
            closing = true; allStart.Enabled = refresh.Enabled = false;
            bool anyWorker = false;
            foreach (ChannelView channel in channels) if (channel.Worker != null && channel.Worker.IsAlive) { channel.Stop(); anyWorker = true; }
            if (anyWorker) { e.Cancel = true; return; }
            timer.Stop();
            // The finder is destroyed before NDIlib_destroy, and both fields are reset so a
            // repeated close does nothing more.
            if (finder != IntPtr.Zero) { Ndi.NDIlib_find_destroy(finder); finder = IntPtr.Zero; }
            if (initialized) { Ndi.NDIlib_destroy(); initialized = false; }
        };
    }

    /// <summary>
    /// allStop shows its stop state while any worker thread is alive and stays disabled during
    /// closing.
    /// </summary>
    void UpdateStopAll()
    {
        bool running = false;
        foreach (var channel in channels) if (channel.Worker != null && channel.Worker.IsAlive) { running = true; break; }
        allStop.IsStop = running;
        allStop.Enabled = running && !closing;
    }

    void UpdateLoadTip()
    {
        loadTip.SetToolTip(loadLabel,
            L.T("CPU App: Stabilizer-Anteil an der verfuegbaren CPU-Kapazitaet. CPU PC: gesamte CPU-Last.\r\n") +
            L.T("GPU PC: staerkste GPU-Engine ueber alle Prozesse/Grafikkarten. n/v: keine Messdaten.\r\n") +
            L.T("Aktualisierung ca. 1 s. Der aktive Skalierungsmodus steht beim jeweiligen Signal; GPU PC zeigt auch andere Programme."));
    }

    void OpenSettings()
    {
        // Pending debounced changes are written before the dialog gets the shared settings object.
        saveTimer.Stop();
        SaveSettings();
        try
        {
            using (SettingsWindow dialog = new SettingsWindow(settings))
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Only on OK are the language, every channel and the source list refreshed; Cancel
            // returns with nothing changed here.
            dirty = false; L.Language = settings.Language; L.Apply(this);
            foreach (ChannelView channel in channels) channel.RefreshLanguage();
            message.Text = L.T("Einstellungen gespeichert."); UpdateLoadTip(); RefreshSources();
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, L.T("Einstellungen"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    void Changed() { dirty = true; saveTimer.Stop(); saveTimer.Start(); }
    /// <summary>
    /// Writes only when dirty. On failure dirty stays true, so the next save tries again, and the
    /// error is shown in the message label.
    /// </summary>
    void SaveSettings()
    {
        if (!dirty) return;
        try { SettingsStore.Write(SettingsStore.FilePath, settings); dirty = false; message.Text = L.T("Einstellungen gespeichert."); }
        catch (Exception exception) { message.Text = L.T("Speichern fehlgeschlagen: ") + exception.Message; }
    }

    void RefreshSources()
    {
        if (finder == IntPtr.Zero) return;
        // The finder returns a native array of count Ndi.Source structs; each one is read at
        // pointer + i * struct size, for example the third at pointer + 2 * size.
        uint count; IntPtr pointer = Ndi.NDIlib_find_get_current_sources(finder, out count);
        List<Selection> sources = new List<Selection>();
        int size = Marshal.SizeOf(typeof(Ndi.Source));
        for (int i=0;i<(int)count;i++)
        {
            Ndi.Source source = (Ndi.Source)Marshal.PtrToStructure(IntPtr.Add(pointer, i*size), typeof(Ndi.Source));
            Selection selection = new Selection { Name=Ndi.Text(source.name), Url=Ndi.Text(source.url) };
            // Names carrying either output marker of this program are left out, so one channel's
            // output is never offered as another channel's input.
            if (selection.Name.IndexOf("(NDI Signal Stabilizer - ", StringComparison.OrdinalIgnoreCase) < 0 &&
                selection.Name.IndexOf("(NDI Stabilizer - ", StringComparison.OrdinalIgnoreCase) < 0)
                sources.Add(selection);
        }
        foreach (ChannelView channel in channels) channel.UpdateSources(sources);
    }

    /// <summary>
    /// A running channel is stopped. Otherwise it is started after validation, and nothing happens
    /// before NDI is initialized or during closing.
    /// </summary>
    void Toggle(ChannelView c)
    {
        if (c.Worker != null) { c.Stop(); return; }
        if (!initialized || closing) return;
        string error = Validate(c); if (error != null) { MessageBox.Show(error, L.T("Signal pruefen")); return; }
        StartWorker(c);
    }
    /// <summary>
    /// Returns null if the channel can start, or else the first problem found: no source, an output
    /// name rejected by Program.ValidOutput, or a trimmed name matching another running channel's
    /// name, ignoring case.
    /// </summary>
    string Validate(ChannelView c)
    {
        Selection source = c.Sources.SelectedItem as Selection;
        if (source == null || string.IsNullOrEmpty(source.Name)) return L.T("Zuerst eine NDI-Quelle auswaehlen.");
        string output = c.Config.OutputName.Trim();
        if (!Program.ValidOutput(output)) return L.T("Ausgangsname: '") + Program.OutputPrefix + L.T("' mit Zusatz, max. 160 Zeichen, ohne \\ / : * ? \" < > |.");
        foreach (ChannelView other in channels) if (!ReferenceEquals(other, c) && other.Worker != null && string.Equals(other.Config.OutputName.Trim(), output, StringComparison.OrdinalIgnoreCase)) return L.T("Ausgangsname bereits aktiv: ") + output;
        return null;
    }
    /// <summary>
    /// Two passes: every channel with a saved source is checked first, and the first error stops
    /// everything before any start. Running channels skip Validate but still add their names, so a
    /// stopped channel whose name clashes with them, or with another configured channel, is caught.
    /// </summary>
    void StartAll()
    {
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ChannelView c in channels) {
            if(string.IsNullOrEmpty(c.Config.SourceName)) continue;
            string error = c.Worker == null ? Validate(c) : null;
            if (error == null && !names.Add(c.Config.OutputName.Trim())) error = L.T("Doppelter Ausgangsname: ") + c.Config.OutputName.Trim();
            if(error!=null) { MessageBox.Show(error, L.T("Signale pruefen")); return; }
        }
        foreach (ChannelView c in channels) if (c.Worker == null && !string.IsNullOrEmpty(c.Config.SourceName)) StartWorker(c);
    }
    /// <summary>
    /// Expects a validated selection; with no selected source, source.Name would throw.
    /// </summary>
    void StartWorker(ChannelView c)
    {
        Selection source = c.Sources.SelectedItem as Selection;
        c.Config.SourceName = source.Name; c.Config.SourceUrl = source.Url; c.Config.OutputName = c.Config.OutputName.Trim();
        // FrameRate indexes parallel numerator/divisor tables: index 3 gives 60000/1001 ≈ 59.94
        // fps, and index 5 gives 30000/1001 ≈ 29.97 fps. An index outside 0..5 throws.
        int[] rates = {25,30,50,60000,60,30000}, divisors={1,1,1,1001,1,1001};
        int rate = c.Config.FrameRate;
        // Resolution 0 selects 1280×720; any other value selects 1920×1080.
        c.Engine = new Engine(source, c.Config.Resolution==0?1280:1920, c.Config.Resolution==0?720:1080, rates[rate], divisors[rate], c.Config.OutputName, c.Config.Audio, c.Config.ProcessingMode);
        // A background thread does not keep the process alive after the window ends.
        c.Worker = new Thread(c.Engine.Run) { IsBackground = true };
        c.SetRunning(true); c.Status.Text = L.T("Startet ..."); c.Worker.Start();
        // Changed schedules a save of the source and trimmed output name just written into Config.
        UpdateStopAll(); Changed();
    }
}

static class Program
{
    internal const string OutputPrefix = "NDI Signal Stabilizer - ";
    /// <summary>
    /// Needs the exact case-sensitive prefix, at least one more character, at most 160 characters
    /// in total and none of the listed reserved or control characters. "NDI Signal Stabilizer -
    /// Cam1" passes; the bare prefix fails.
    /// </summary>
    internal static bool ValidOutput(string name)
    {
        return name.StartsWith(OutputPrefix, StringComparison.Ordinal) && name.Length > OutputPrefix.Length && name.Length <= 160 && name.IndexOfAny(new[]{'\\','/',':','*','?','"','<','>','|','\r','\n','\t'})<0;
    }

    /// <summary>
    /// The return value is the exit code. Manifest writing and the NDI probe run before settings
    /// are read; the test modes run after the stored language is applied; the window runs only if
    /// no mode matched.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "--write-update-manifest") return UpdateChecker.WriteManifest(args[1], args[2]);
        if (args.Length > 0 && args[0] == "--check-ndi") return Ndi.Probe(args.Length>1?args[1]:null);
        string ignored;
        L.Language = SettingsStore.Load(out ignored).Language;
        if (args.Length == 1 && args[0] == "--self-test") return SelfTests.Run();
        if (args.Length == 1 && args[0] == "--gpu-test") return GpuTests.Run();
        if (args.Length == 1 && args[0] == "--gpu-test-console") { try { GpuTests.Execute(); return 0; } catch (Exception exception) { Console.Error.WriteLine(exception); return 1; } }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        bool createdNew;
        // The mutex is created already owned; createdNew is false when another process in the same
        // session holds it.
        using (Mutex singleInstance = new Mutex(true, @"Local\NDISignalStabilizer-8C2EF76A", out createdNew))
        {
            if (!createdNew)
            { if (Array.IndexOf(args, "--startup") < 0) MessageBox.Show(L.T("NDI Signal Stabilizer laeuft bereits."), "NDI Signal Stabilizer"); return 0; }
            // The mutex is released in finally, even if the window throws.
            try { Application.Run(new MainWindow()); }
            finally { singleInstance.ReleaseMutex(); }
        }
        return 0;
    }
}
/// <summary>
/// Shows a modal dialog and returns true only when the 1080p button is clicked.
/// </summary>
static class ResolutionWarning
{
    internal static bool Confirm(IWin32Window owner)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = L.T("1080p: Ressourcen pruefen"); dialog.ClientSize = new Size(610, 230); dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox=dialog.MinimizeBox=false; dialog.StartPosition=FormStartPosition.CenterParent; dialog.Font = new Font("Segoe UI", 10);
            Label text = new Label { Text = L.T("1080p benoetigt mehr Rechenleistung und Speicherbandbreite als 720p. Bei knappen Systemressourcen kann es zu Rucklern oder Aussetzern kommen, besonders bei mehreren Signalen und parallel laufenden Anwendungen.\r\n\r\nTrotzdem 1080p auswaehlen?") };
            text.SetBounds(22,22,565,142);
            dialog.Controls.Add(text);
            Button yes = new ThemeButton { Text = L.T("1080p verwenden"), DialogResult = DialogResult.Yes };
            yes.SetBounds(245,179,165,32);
            Button no = new ThemeButton { Text = L.T("Abbrechen"), DialogResult = DialogResult.No };
            no.SetBounds(425,179,160,32);
            // Enter and Escape both choose No, and closing the window gives Cancel, so every path
            // other than the explicit button returns false.
            dialog.Controls.Add(yes); dialog.Controls.Add(no); dialog.AcceptButton=no; dialog.CancelButton=no;
            Theme.Apply(dialog);
            return dialog.ShowDialog(owner)==DialogResult.Yes;
        }
    }
}

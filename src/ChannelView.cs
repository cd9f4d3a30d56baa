/*
 * Builds one signal's row of controls at a vertical offset taken from its index, copies every user
 * edit into the shared ChannelSettings and reports it through the changed callback. The start/stop
 * click goes to the toggle callback together with this view. Worker and Engine are set from
 * outside, and Stop and RefreshLanguage read Worker to tell a running channel from an idle one.
 * The updating flag is raised while code itself changes a combo box, so the handlers ignore those
 * changes instead of writing them back to the settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// One signal's row in the main window: its source, output settings, start button and status.
sealed class ChannelView
{
    internal Thread Worker;
    internal Engine Engine;
    internal readonly Label Status;
    internal readonly ComboBox Sources;
    internal readonly ChannelSettings Config;
    private readonly ThemeButton toggleButton;
    private readonly Control[] inputs;
    private bool updating;

    internal ChannelView(Control parent, int index, ChannelSettings config, Action changed, Action<ChannelView> toggle)
    {
        Config = config;
        // Each row is 146 pixels tall. The third signal (index 2) starts at 8 + 2 * 146 = 300, and
        // its status label sits 104 pixels below that.
        int top = 8 + index * 146;
        Label caption = new Label { Text = "Signal " + (index + 1), Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        caption.SetBounds(18, top, 300, 26);
        Label inputLabel = new Label { Text = "NDI-Eingang" };
        inputLabel.SetBounds(18, top + 33, 110, 24);
        Sources = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        Sources.SetBounds(130, top + 30, 420, 28);
        Label outputLabel = new Label { Text = "Ausgang" };
        outputLabel.SetBounds(570, top + 33, 80, 24);
        TextBox output = new TextBox { Text = config.OutputName };
        output.SetBounds(650, top + 30, 380, 28);
        ComboBox resolution = List(new[] { "720p", "1080p" }, config.Resolution, 130, top + 66, 90);
        ComboBox rate = List(new[] { "25", "30", "50", "59.94", "60", "29.97" }, config.FrameRate, 230, top + 66, 90);
        CheckBox sound = new CheckBox { Text = "Audio (Stereo)", Checked = config.Audio };
        sound.SetBounds(335, top + 67, 170, 26);
        Label modeLabel = new Label { Text = "Modus" };
        modeLabel.SetBounds(515, top + 69, 70, 24);
        ComboBox mode = List(new[] { "Auto", "GPU", "CPU" }, config.ProcessingMode, 590, top + 66, 90);
        toggleButton = new ThemeButton { Text = "Start" };
        toggleButton.SetBounds(910, top + 64, 120, 32);
        Status = new Label { Text = L.T("Bereit."), Tag = "dynamic" };
        Status.SetBounds(18, top + 104, 1012, 24);
        // SetRunning disables only these controls while the channel runs; the caption, the labels,
        // the button and the status stay enabled.
        inputs = new Control[] { Sources, output, resolution, rate, sound, mode };
        parent.Controls.AddRange(new Control[] { caption, inputLabel, Sources, outputLabel, output, resolution, rate, sound, modeLabel, mode, toggleButton, Status });

        Sources.SelectedIndexChanged += delegate
        {
            Selection chosen = Sources.SelectedItem as Selection;
            // Item changes made by UpdateSources or RefreshLanguage arrive either with updating
            // set or with no selected item, so they never overwrite the configured source.
            if (updating || chosen == null) return;
            Config.SourceName = chosen.Name; Config.SourceUrl = chosen.Url; changed();
        };
        output.TextChanged += delegate { Config.OutputName = output.Text; changed(); };
        resolution.SelectedIndexChanged += delegate
        {
            // Returning when the index already equals the config also ends the re-entry caused by
            // resetting the box on the next line.
            if (updating || resolution.SelectedIndex == Config.Resolution) return;
            // Choosing 1080p (index 1) needs confirmation. On refusal the box goes back to 720p
            // with updating raised, so the config keeps its old value and changed is not called.
            if (resolution.SelectedIndex == 1 && !ResolutionWarning.Confirm(parent.FindForm())) { updating = true; resolution.SelectedIndex = 0; updating = false; return; }
            Config.Resolution = resolution.SelectedIndex; changed();
        };
        rate.SelectedIndexChanged += delegate { Config.FrameRate = rate.SelectedIndex; changed(); };
        sound.CheckedChanged += delegate { Config.Audio = sound.Checked; changed(); };
        mode.SelectedIndexChanged += delegate { Config.ProcessingMode = mode.SelectedIndex; changed(); };
        toggleButton.Click += delegate { toggle(this); };
        // Before any finder results arrive, this fills the box with the placeholder and, if a
        // source is configured, with that saved source marked as missing.
        UpdateSources(new List<Selection>());
    }

    /// <summary>
    /// Selects the saved index before any handler is attached, so this first selection raises no
    /// settings change.
    /// </summary>
    private static ComboBox List(string[] items, int selected, int x, int y, int width)
    {
        ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items); box.SelectedIndex = selected;
        box.SetBounds(x, y, width, 28);
        return box;
    }

    // "-- Kein Signal --", the found sources, and a configured source that is not among them.
    internal void UpdateSources(List<Selection> sources)
    {
        List<Selection> items = new List<Selection> { new Selection() };
        items.AddRange(sources);
        // An empty configured name picks the placeholder. Otherwise Find returns null when no
        // found source has that name.
        Selection chosen = Config.SourceName.Length == 0 ? items[0] : items.Find(item => item.Name == Config.SourceName);
        // A configured source that the finder did not report is kept as an extra last item with
        // its saved URL, so the selection and the settings survive while that source is offline.
        if (chosen == null) items.Add(chosen = new Selection { Name = Config.SourceName, Url = Config.SourceUrl, Missing = true });
        bool same = Sources.Items.Count == items.Count;
        // Two lists count as equal only if the displayed text and the URL match at every position.
        // A source whose URL changes but whose name stays the same still forces a rebuild.
        for (int i = 0; same && i < items.Count; i++) same = Sources.Items[i].ToString() == items[i].ToString() && ((Selection)Sources.Items[i]).Url == items[i].Url;
        // An identical list is left alone, so repeated identical updates do not touch the box or
        // its selection.
        if (same) return;
        updating = true;
        Sources.BeginUpdate(); Sources.Items.Clear(); Sources.Items.AddRange(items.ToArray()); Sources.SelectedItem = chosen; Sources.EndUpdate();
        updating = false;
    }

    internal void SetRunning(bool running)
    {
        toggleButton.Text = running ? "Stop" : "Start";
        toggleButton.IsStop = running;
        foreach (Control input in inputs) input.Enabled = !running;
    }

    internal void Stop()
    {
        // Without a worker nothing is running. Otherwise only the engine's stop flag is set, and
        // the worker thread finishes on its own.
        if (Worker == null) return;
        Engine.Stop();
        Status.Text = L.T("Stoppt ...");
    }

    internal void RefreshLanguage()
    {
        List<Selection> sources = new List<Selection>();
        // Keeps just the real found sources. UpdateSources adds the placeholder and any missing
        // configured source again, with texts built anew through Selection.ToString.
        foreach (Selection item in Sources.Items) if (item.Name.Length > 0 && !item.Missing) sources.Add(item);
        // Clearing first makes the item count differ, so UpdateSources always rebuilds, even when
        // the texts come out the same.
        Sources.Items.Clear();
        UpdateSources(sources);
        SetRunning(Worker != null);
        // Only an idle status is rewritten here; while Worker is set, the text is left as it is.
        if (Worker == null) Status.Text = L.T(L.Canonical(Status.Text));
    }
}

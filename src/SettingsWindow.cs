/*
 * Builds a fixed dialog whose controls start from AppSettings. Save copies the choices back,
 * updates the Windows Run entry through StartupManager and writes the settings file.
 * StartupManager stores, under the current user's Run key, the quoted assembly path followed by
 * --startup, or removes that value. If any save step throws, the three settings get their earlier
 * values back, an error box appears and the dialog stays open. Cancel and Escape close it with
 * DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

// Starts the program after the current user signs in to Windows.
static class StartupManager
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", ValueName = "NDI Signal Stabilizer";

    /// <summary>
    /// The quotes keep a path containing spaces as one argument, for example a path with a space
    /// becomes "that path" --startup.
    /// </summary>
    internal static string CommandFor(string exePath) { return "\"" + exePath + "\" --startup"; }

    internal static void Apply(bool enabled)
    {
        // CreateSubKey opens the key, or creates it if absent, and returns it writable for
        // SetValue and DeleteValue.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // Passing false to DeleteValue means a missing value raises no error, so turning
            // startup off when it was never on still succeeds.
            if (enabled) key.SetValue(ValueName, CommandFor(typeof(Program).Assembly.Location));
            else key.DeleteValue(ValueName, false);
        }
    }
}

// Language, start with Windows, update check and donation link.
sealed class SettingsWindow : Form
{
    internal SettingsWindow(AppSettings settings)
    {
        Text = "Einstellungen"; ClientSize = new Size(560, 470); Font = new Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Label languageLabel = new Label { Text = "Sprache" };
        languageLabel.SetBounds(22, 24, 120, 24);
        ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        language.Items.AddRange(new object[] { "Deutsch", "English" });
        // Only "en" selects English. Every other value, including null, shows German.
        language.SelectedIndex = settings.Language == "en" ? 1 : 0;
        language.SetBounds(150, 20, 180, 28);
        CheckBox startup = new CheckBox { Text = "Run on startup (nach Windows-Anmeldung)", Checked = settings.RunOnStartup };
        startup.SetBounds(22, 64, 515, 26);
        Label startupHint = new Label { Text = "Gilt fuer den aktuellen Windows-Benutzer. Standard: aus.\r\nDas Programmfenster startet; die Signale werden weiterhin manuell gestartet.", Font = new Font("Segoe UI", 9) };
        startupHint.SetBounds(42, 92, 495, 44);
        CheckBox updates = new CheckBox { Text = "Beim Programmstart nach Updates suchen", Checked = settings.CheckUpdatesOnStartup };
        updates.SetBounds(22, 144, 515, 26);
        Button check = new ThemeButton { Text = "Nach Updates suchen" };
        check.SetBounds(22, 178, 220, 32);
        check.Click += async delegate { await UpdateChecker.CheckAsync(this, false); };
        Button archive = new ThemeButton { Text = "Versionsarchiv" };
        archive.SetBounds(254, 178, 180, 32);
        archive.Click += delegate { UpdateChecker.OpenBrowser(this, UpdateChecker.BaseUrl); };
        Label donateTitle = new Label { Text = "Meine Projekte unterstuetzen", Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        donateTitle.SetBounds(22, 232, 515, 24);
        Label donateText = new Label { Text = "Wenn du meine Projekte nuetzlich findest, kannst du ihre Weiterentwicklung unterstuetzen und mir helfen, diese Skripte und Tools fuer alle kostenlos anzubieten." };
        donateText.SetBounds(22, 258, 515, 62);
        Label donateThanks = new Label { Text = "Jeder Beitrag wird sehr geschaetzt. Spenden sind vollkommen freiwillig." };
        donateThanks.SetBounds(22, 322, 515, 24);
        Button donate = new ThemeButton { Text = "Spenden" };
        donate.SetBounds(22, 352, 160, 32);
        donate.Click += async delegate { await DonationLink.OpenAsync(this); };
        Button save = new ThemeButton { Text = "Speichern" };
        save.SetBounds(250, 420, 140, 32);
        Button cancel = new ThemeButton { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(400, 420, 140, 32);
        Controls.AddRange(new Control[] { languageLabel, language, startup, startupHint, updates, check, archive, donateTitle, donateText, donateThanks, donate, save, cancel });
        CancelButton = cancel;
        save.Click += delegate
        {
            // The earlier values are captured before any field changes, so the catch block can
            // restore them.
            string priorLanguage = settings.Language;
            bool priorStartup = settings.RunOnStartup, priorUpdates = settings.CheckUpdatesOnStartup;
            try
            {
                settings.Language = language.SelectedIndex == 1 ? "en" : "de";
                settings.RunOnStartup = startup.Checked;
                settings.CheckUpdatesOnStartup = updates.Checked;
                // The registry is written first and the file second. An exception from either one
                // lands in the catch below.
                StartupManager.Apply(settings.RunOnStartup);
                SettingsStore.Write(SettingsStore.FilePath, settings);
                // Setting DialogResult on a modal form closes it and returns OK to the caller.
                DialogResult = DialogResult.OK;
            }
            catch (Exception exception)
            {
                // Restores the captured values so the shared settings object does not keep choices
                // that failed to save.
                settings.Language = priorLanguage; settings.RunOnStartup = priorStartup; settings.CheckUpdatesOnStartup = priorUpdates;
                MessageBox.Show(this, L.T("Einstellungen konnten nicht gespeichert werden: ") + exception.Message, L.T("Einstellungen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        // Runs last so both walks reach every control added above.
        L.Apply(this); Theme.Apply(this);
    }
}

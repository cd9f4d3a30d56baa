/*
 * Translates the user interface between German and English. Every UI string is written in German.
 * T maps it to English through a fixed table when Language is "en" and returns it unchanged
 * otherwise, so German needs no table. Apply walks a control tree and keeps each control's German
 * text in its Tag. Setting Language and calling Apply again then re-translates in either direction
 * from that stored source.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace NdiStabilizer
{
    internal static class L
    {
        /// <summary>
        /// Volatile, so a language change made on one thread is seen by readers on other threads.
        /// Only the exact value "en" selects English; any other value shows German.
        /// </summary>
        internal static volatile string Language = "de";

        /// <summary>
        /// Typed wrapper that lets Apply tell its own Tag apart from other Tag values, such as the
        /// "dynamic" marker string.
        /// </summary>
        private sealed class Original
        {
            // Canonical German form of a control's text.
            internal string Text;
        }
        /// <summary>
        /// Keys are the exact German strings passed to T and values are their English form. Lookup
        /// is ordinal, so case, spacing and line breaks must match exactly. A duplicate key would
        /// make the initializer throw during type initialization, which breaks every use of L.
        /// Messages built from pieces, such as "Eingang: " and " | Ausgang: ", are translated piece
        /// by piece. Entries with {0} and {1} keep the same placeholders in English, so formatting
        /// can follow T.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"1080p verwenden","Use 1080p"},
            {"Einstellungen","Settings"},
            {"Direktkopie (ohne Skalierung)","Direct copy (no scaling)"},
            {"Keine kompatible Direct3D-11-Hardware gefunden.","No compatible Direct3D 11 hardware found."},
            {"Sprache","Language"},{"Speichern","Save"},{"Abbrechen","Cancel"},
            {"Run on startup (nach Windows-Anmeldung)","Run on startup (after Windows sign-in)"},
            {"Gilt fuer den aktuellen Windows-Benutzer. Standard: aus.\r\nDas Programmfenster startet; die Signale werden weiterhin manuell gestartet.","Applies to the current Windows user. Default: off.\r\nThe application window opens; signals are still started manually."},
            {"Einstellungen konnten nicht gespeichert werden: ","Could not save settings: "},
            {
                "1080p benoetigt mehr Rechenleistung und Speicherbandbreite als 720p. Bei knappen Systemressourcen kann es zu Rucklern oder Aussetzern kommen, besonders bei mehreren Signalen und parallel laufenden Anwendungen.\r\n\r\nTrotzdem 1080p auswaehlen?",
                "1080p requires more processing power and memory bandwidth than 720p. Limited system resources may cause stuttering or dropped frames, especially with multiple signals and other applications running.\r\n\r\nSelect 1080p anyway?"
            },
            {"1080p: Ressourcen pruefen","1080p: check system resources"},
            {"NDI Signal Stabilizer laeuft bereits.","NDI Signal Stabilizer is already running."},
            {"-- Kein Signal --","-- No signal --"}, {" (nicht verfuegbar)"," (unavailable)"},
            {"Startet ...","Starting ..."},{"Stoppt ...","Stopping ..."},{"Bereit.","Ready."},
            {"Empfaenger konnte nicht erstellt werden.","Could not create receiver."}, {"FrameSync konnte nicht erstellt werden.","Could not create FrameSync."}, {"NDI-Ausgang konnte nicht erstellt werden.","Could not create NDI output."},
            {"noch kein Bild","no picture yet"},{"Unerwartetes NDI-Pixelformat.","Unexpected NDI pixel format."},{"Nicht unterstuetzter Bild-Stride.","Unsupported image stride."},{"Eingang: ","Input: "},{" | Ausgang: "," | Output: "},{"Warte auf NDI-Bild; Ausgabe schwarz.","Waiting for NDI picture; output is black."},{"Quelle getrennt; letztes Bild bleibt stehen.","Source disconnected; holding last picture."},{"Seit >3 s kein neuer Bild-Zeitstempel; Bild eventuell eingefroren.","No new picture timestamp for >3 s; picture may be frozen."},{"Signal aktiv.","Signal active."},
            {"FEHLER: ","ERROR: "},
            {"D3D11 Hardware-Geraet","D3D11 hardware device"},{"GPU-Ausgabetextur","GPU output texture"},{"GPU-Ausgangsansicht","GPU output view"},{"GPU-Lesepuffer","GPU readback buffer"},{"GPU-Parameterpuffer","GPU parameter buffer"},{"Unerwartetes Direct3D-x64-Strukturlayout.","Unexpected Direct3D x64 structure layout."},{"GPU-Shader konnte nicht erstellt werden: ","Could not compile GPU shader: "},{"GPU-Eingangstextur","GPU input texture"},{"GPU-Eingangsansicht","GPU input view"},{"GPU-Bildtransfer","GPU image transfer"},{"Ungueltiger GPU-Bildpuffer.","Invalid GPU image buffer."},
            {"n/v","n/a"},{"Lastanzeige nicht verfuegbar","Load monitoring unavailable"},
            {"Falsche Architektur oder NDI-Strukturgroessen. x64 erforderlich.","Incorrect architecture or NDI structure sizes. x64 required."},{"Bitte die offizielle NDI Runtime (x64) installieren. Danach deren Processing.NDI.Lib.x64.dll auswaehlen.","Install the official NDI Runtime (x64), then select its Processing.NDI.Lib.x64.dll file."},{"NDI Runtime auswaehlen","Select NDI Runtime"},{"NDI Runtime fehlt.","NDI Runtime is missing."},{"NDI Runtime konnte nicht geladen werden. Aktuelle x64-Runtime installieren.","Could not load NDI Runtime. Install a current x64 runtime."},{"NDI-Initialisierung fehlgeschlagen (Runtime/CPU pruefen).","NDI initialization failed (check runtime/CPU)."},
            {"Alle starten","Start all"},{"Alle stoppen","Stop all"},{"Quellen aktualisieren","Refresh sources"},{"NDI-Eingang","NDI input"},{"Ausgang","Output"},{"Audio (Stereo)","Audio (stereo)"},{"Modus","Mode"},{"CPU App: Stabilizer-Anteil an der verfuegbaren CPU-Kapazitaet. CPU PC: gesamte CPU-Last.\r\n","CPU App: Stabilizer share of available CPU capacity. CPU PC: total CPU load.\r\n"},{"GPU PC: staerkste GPU-Engine ueber alle Prozesse/Grafikkarten. n/v: keine Messdaten.\r\n","GPU PC: busiest engine across all processes/GPUs. n/a: no data.\r\n"},{"Aktualisierung ca. 1 s. Der aktive Skalierungsmodus steht beim jeweiligen Signal; GPU PC zeigt auch andere Programme.","Updates about every second. Each signal shows its active scaling mode; GPU PC includes other applications."},
            {"NDI-Suche konnte nicht gestartet werden.","Could not start NDI discovery."},{"Start fehlgeschlagen","Startup failed"},{"Einstellungen gespeichert.","Settings saved."},{"Speichern fehlgeschlagen: ","Save failed: "},
            {"Signal pruefen","Check signal"},{"Signale pruefen","Check signals"},{"Zuerst eine NDI-Quelle auswaehlen.","Select an NDI source first."},{"Ausgangsname: '","Output name: '"},{"' mit Zusatz, max. 160 Zeichen, ohne \\ / : * ? \" < > |.","' followed by a name, max. 160 characters, without \\ / : * ? \" < > |."},{"Ausgangsname bereits aktiv: ","Output name already active: "},{"Doppelter Ausgangsname: ","Duplicate output name: "},
            {"GPU-Modus nicht verfuegbar: ","GPU mode unavailable: "},{"GPU nicht verfuegbar","GPU unavailable"},{"GPU-Verarbeitung fehlgeschlagen: ","GPU processing failed: "},{"GPU-Fehler; CPU aktiv","GPU error; CPU active"},{"Einstellungen aus Sicherung wiederhergestellt.","Settings restored from backup."},{"Einstellungen konnten nicht gelesen werden. Standardwerte geladen.","Could not read settings. Defaults loaded."},{"GPU-Selbsttest fehlgeschlagen","GPU self-test failed"},{"GPU-Selbsttest bestanden: Shader, Farben, Alpha, Stride, Formatwechsel und fuenf GPU-Kontexte.\r\nDies ersetzt keinen NDI-/Performance-Test.","GPU self-test passed: shader, colors, alpha, stride, format changes and five GPU contexts.\r\nThis does not replace NDI/performance testing."},{"Selbsttest fehlgeschlagen","Self-test failed"},
            {"Beim Programmstart nach Updates suchen","Check for updates when the application starts"},{"Nach Updates suchen","Check for updates"},{"Ungueltige Versionsnummer in der Update-Datei.","Invalid version number in the update file."},{"Nicht erlaubte Update-Adresse.","Update address is not allowed."},{"Leere Update-Datei.","Empty update file."},{"Ungueltige Update-Datei.","Invalid update file."},{"Update-Datei ist zu gross.","Update file is too large."},{"Update-Server antwortet nicht korrekt.","Update server returned an unexpected response."},{"Zu viele Update-Weiterleitungen.","Too many update redirects."},{"Eine Update-Pruefung laeuft bereits.","An update check is already running."},{"Updates","Updates"},{"Die installierte Version ist aktuell.","The installed version is up to date."},{"Update-Pruefung fehlgeschlagen: ","Update check failed: "},{"Update verfuegbar","Update available"},{"Version {0} ist verfuegbar. Installiert: {1}.\r\n\r\nDer Download wird im Browser geoeffnet. Den Installer erst starten, nachdem laufende Signale beendet und das Programm geschlossen wurden.","Version {0} is available. Installed: {1}.\r\n\r\nThe download opens in your browser. Run the installer after stopping active signals and closing the application."},{"Installer herunterladen","Download installer"},{"Aenderungen anzeigen","View release notes"},{"Schliessen","Close"},{"Versionsarchiv","Version archive"},
            {"Spenden","Donate"},{"Ungueltiger Spendenlink.","Invalid donation link."},{"Nicht erlaubte Adresse fuer den Spendenlink.","Donation link source address is not allowed."},{"Spendenlink konnte nicht geladen werden.","Could not load the donation link."},{"Der Spendenlink konnte nicht geoeffnet werden. Bitte spaeter erneut versuchen.","Could not open the donation link. Please try again later."},{"Fuenf NDI-Signale mit stabiler Aufloesung","Five NDI signals with a stable output resolution"},
            {"Meine Projekte unterstuetzen","Support my projects"},
            {"Wenn du meine Projekte nuetzlich findest, kannst du ihre Weiterentwicklung unterstuetzen und mir helfen, diese Skripte und Tools fuer alle kostenlos anzubieten.","If you find my projects useful, you can support their continued development and help me keep these scripts and tools free for everyone."},
            {"Jeder Beitrag wird sehr geschaetzt. Spenden sind vollkommen freiwillig.","Any contribution is greatly appreciated. Donations are entirely voluntary."}
        };
        /// <summary>
        /// Strings missing from the table fall through unchanged in both languages, so a missing
        /// entry shows German instead of failing.
        /// </summary>
        internal static string T(string text) { return Language == "en" && English.TryGetValue(text, out var result) ? result : text; }
        /// <summary>
        /// Reverse lookup by linear scan over every entry. It returns the first key whose English
        /// value matches exactly, or the text itself when it is already German or unknown.
        /// Examples: "Save" gives "Speichern", "Speichern" comes back as is, and "Updates" maps to
        /// itself. If two keys shared one English value, whichever enumerates first would win.
        /// </summary>
        internal static string Canonical(string text) { foreach (var item in English) if (item.Value == text) return item.Key; return text; }
        /// <summary>
        /// Recurses depth-first over root and all its descendants. Children are still visited when
        /// the parent itself is skipped, as TextBox, ComboBox and "dynamic" controls are. It sets
        /// Text on Windows Forms controls, so it belongs on the thread that owns them.
        /// </summary>
        internal static void Apply(Control root)
        {
            // Do not rewrite editable or combo-box contents.
            if (!(root is TextBox) && !(root is ComboBox) && !Equals(root.Tag, "dynamic"))
            {
                // The German source is captured only once, on the first Apply for a control, by
                // canonicalizing whatever text the control shows at that moment. Later calls reuse
                // it, so text set in code afterwards is overwritten by the stored source on the
                // next Apply. Any other Tag value except the string "dynamic" is replaced by the
                // Original.
                Original original = root.Tag as Original; if (original == null) { original = new Original { Text = Canonical(root.Text) }; root.Tag = original; }
                // Example: a button first seen showing "Save" stores "Speichern". With Language
                // "de" it now shows "Speichern"; after switching to "en" and calling Apply again
                // it shows "Save".
                root.Text = T(original.Text);
            }
            foreach (Control child in root.Controls) Apply(child);
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class UpdateChecker
{
    internal const string BaseUrl = "https://www.torsavel.example/ndi-stabilizer/";
    internal const string ManifestUrl = BaseUrl + "latest.json";

    internal static Version CurrentVersion
    {
        get { return Assembly.GetExecutingAssembly().GetName().Version; }
    }

    internal static Version ParseVersion(string value)
    {
        Version parsed;
        // The anchored pattern demands exactly four numeric parts, and \z also rejects a trailing
        // newline. TryParse still catches parts too large for an int, such as "1.2.3.99999999999".
        if (value == null || !Regex.IsMatch(value, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
            !Version.TryParse(value, out parsed))
        {
            throw new InvalidDataException(L.T("Ungueltige Versionsnummer in der Update-Datei."));
        }
        return parsed;
    }

    internal static Uri ValidateUrl(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, "www.torsavel.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Port != 443 ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/ndi-stabilizer/", StringComparison.Ordinal))
        {
            throw new InvalidDataException(L.T("Nicht erlaubte Update-Adresse."));
        }
        // Checking the decoded path catches escaped segments, since "%2e%2e%2foutside.exe" decodes
        // to "../outside.exe".
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        if (path.IndexOf('\\') >= 0 || path.Contains("/../") || path.Contains("/./"))
        {
            throw new InvalidDataException(L.T("Nicht erlaubte Update-Adresse."));
        }
        return uri;
    }

    internal static void ValidateRelease(UpdateRelease release)
    {
        if (release == null) { throw new InvalidDataException(L.T("Leere Update-Datei.")); }
        ParseVersion(release.Version);
        Uri download = ValidateUrl(release.DownloadUrl);
        // The release notes address is opened in the browser too, so it gets the same host and
        // path rules.
        ValidateUrl(release.ReleaseNotesUrl);
        if (!download.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            release.Sha256 == null || !Regex.IsMatch(release.Sha256, @"\A[0-9a-fA-F]{64}\z"))
        {
            throw new InvalidDataException(L.T("Ungueltige Update-Datei."));
        }
    }

    internal static UpdateRelease ReadManifest(Stream stream)
    {
        using (MemoryStream body = new MemoryStream())
        {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The size is checked before writing, so a body of exactly 65536 bytes passes and
                // 65537 bytes throw.
                if (body.Length + read > 65536) { throw new InvalidDataException(L.T("Update-Datei ist zu gross.")); }
                body.Write(buffer, 0, read);
            }
            // Rewind the stream so the serializer reads from the start.
            body.Position = 0;
            UpdateRelease release = (UpdateRelease)new DataContractJsonSerializer(typeof(UpdateRelease)).ReadObject(body);
            // Deserialized data is never returned without validation.
            ValidateRelease(release);
            return release;
        }
    }

    private static UpdateRelease Fetch()
    {
        // This setting applies to the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Uri current = ValidateUrl(ManifestUrl);
        // One token spans every hop, so all redirects share a single ten second budget. The
        // per-request timeouts only bound each hop.
        using (CancellationTokenSource pageTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        for (int redirects = 0; redirects <= 3; redirects++)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
            // Redirects are handled by hand so that every hop passes ValidateUrl.
            request.AllowAutoRedirect = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.UserAgent = "NDI-Signal-Stabilizer/" + CurrentVersion;
            // Bypass caches so that a stale manifest is never read.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (pageTimeout.Token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int code = (int)response.StatusCode;
                if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                {
                    string location = response.Headers[HttpResponseHeader.Location];
                    if (string.IsNullOrEmpty(location)) { throw new InvalidDataException(L.T("Ungueltige Update-Datei.")); }
                    // A relative Location is resolved against the current address before
                    // validation.
                    current = ValidateUrl(new Uri(current, location).AbsoluteUri);
                    continue;
                }
                if (code != 200) { throw new InvalidDataException(L.T("Update-Server antwortet nicht korrekt.")); }
                using (Stream stream = response.GetResponseStream()) { return ReadManifest(stream); }
            }
        }
        throw new InvalidDataException(L.T("Zu viele Update-Weiterleitungen."));
    }

    private static int busy;

    internal static async Task CheckAsync(Form owner, bool quiet)
    {
        // Only one check can run at a time. The flag is cleared in the finally block, including on
        // failure.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
        {
            if (!quiet) { MessageBox.Show(owner, L.T("Eine Update-Pruefung laeuft bereits."), L.T("Updates")); }
            return;
        }
        try
        {
            UpdateRelease remote = await Task.Run(() => Fetch());
            // The form may have closed while the fetch ran in the background.
            if (owner.IsDisposed) { return; }
            // Only a strictly newer version leads to an offer.
            if (ParseVersion(remote.Version).CompareTo(CurrentVersion) <= 0)
            {
                if (!quiet) { MessageBox.Show(owner, L.T("Die installierte Version ist aktuell."), L.T("Updates")); }
                return;
            }
            ShowOffer(owner, remote);
        }
        catch (Exception ex)
        {
            // When quiet is set, every message box is suppressed except the offer itself.
            if (!quiet && !owner.IsDisposed)
            {
                MessageBox.Show(owner, L.T("Update-Pruefung fehlgeschlagen: ") + ex.Message, L.T("Updates"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally { Interlocked.Exchange(ref busy, 0); }
    }

    internal static void OpenBrowser(Form owner, string url)
    {
        // The address is validated again before the shell sees it. UseShellExecute hands it to the
        // default browser.
        try { Process.Start(new ProcessStartInfo(ValidateUrl(url).AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, L.T("Updates")); }
    }

    private static void ShowOffer(Form owner, UpdateRelease release)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = L.T("Update verfuegbar"); dialog.ClientSize = new Size(620, 250);
            dialog.Font = new Font("Segoe UI", 10f); dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = dialog.MinimizeBox = false; dialog.StartPosition = FormStartPosition.CenterParent;
            Label message = new Label();
            message.SetBounds(22, 22, 575, 140);
            message.Text = string.Format(
                L.T("Version {0} ist verfuegbar. Installiert: {1}.\r\n\r\nDer Download wird im Browser geoeffnet. Den Installer erst starten, nachdem laufende Signale beendet und das Programm geschlossen wurden."),
                release.Version, CurrentVersion);
            dialog.Controls.Add(message);
            Button download = new ThemeButton();
            download.Text = L.T("Installer herunterladen"); download.SetBounds(22, 191, 205, 34);
            download.Click += delegate { OpenBrowser(dialog, release.DownloadUrl); };
            dialog.Controls.Add(download);
            Button details = new ThemeButton();
            details.Text = L.T("Aenderungen anzeigen"); details.SetBounds(240, 191, 185, 34);
            details.Click += delegate { OpenBrowser(dialog, release.ReleaseNotesUrl); };
            dialog.Controls.Add(details);
            Button close = new ThemeButton();
            close.Text = L.T("Schliessen"); close.SetBounds(440, 191, 155, 34);
            // The Cancel result closes the modal dialog, and Escape triggers it as well.
            close.DialogResult = DialogResult.Cancel; dialog.Controls.Add(close); dialog.CancelButton = close;
            Theme.Apply(dialog); dialog.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Returns 0 on success, 2 for a file name without a version, and 1 for any other failure.
    /// </summary>
    internal static int WriteManifest(string installerPath, string outputPath)
    {
        try
        {
            string file = Path.GetFileName(installerPath);
            // For example, "NDI-Signal-Stabilizer-Setup-0.9.3.exe" yields "0.9.3" and notes at
            // "release-notes-0.9.3.html".
            string version = file.Replace("NDI-Signal-Stabilizer-Setup-", string.Empty).Replace(".exe", string.Empty);
            if (!Regex.IsMatch(version, @"\A\d+(\.\d+){1,3}\z")) { return 2; }
            UpdateRelease release = new UpdateRelease
            {
                Version = CurrentVersion.ToString(4),
                DownloadUrl = BaseUrl + file,
                ReleaseNotesUrl = BaseUrl + "release-notes-" + version + ".html"
            };
            using (FileStream source = File.OpenRead(installerPath))
            using (SHA256 hasher = SHA256.Create())
            {
                // "AB-CD-..." becomes "abcd...", which gives 64 lowercase hex characters for 32
                // bytes.
                release.Sha256 = BitConverter.ToString(hasher.ComputeHash(source)).Replace("-", string.Empty).ToLowerInvariant();
            }
            // This refuses to write a manifest that ReadManifest would reject.
            ValidateRelease(release);
            // Any existing file at outputPath is overwritten.
            using (FileStream output = File.Create(outputPath))
            {
                new DataContractJsonSerializer(typeof(UpdateRelease)).WriteObject(output, release);
            }
            return 0;
        }
        catch (Exception) { return 1; }
    }
}

internal static class UpdateTests
{
    private static void Check(bool pass, string name)
    {
        if (!pass) { throw new Exception(name); }
    }

    /// <summary>
    /// Only InvalidDataException counts as a rejection; any other exception propagates and fails
    /// the run.
    /// </summary>
    internal static void Reject(Action action, string name)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new Exception("Accepted invalid update data: " + name);
    }

    internal static void Run()
    {
        // This is pinned to the assembly version and must change with every release.
        Check(UpdateChecker.CurrentVersion == new Version(0, 9, 3, 0), "Release version 0.9.3");
        Check(UpdateChecker.CurrentVersion.CompareTo(new Version(0, 9, 2, 0)) > 0, "Update from 0.9.2 to 0.9.3");
        Check(UpdateChecker.ParseVersion("0.6.0.0") == new Version(0, 6, 0, 0), "Update version");
        string[] badVersions = { null, "0.6", "1.2.3.4\n", "-1.2.3.4", "1.2.3.x" };
        foreach (string badVersion in badVersions)
        {
            Reject(delegate { UpdateChecker.ParseVersion(badVersion); }, "version");
        }
        Check(UpdateChecker.ValidateUrl("https://www.torsavel.example/ndi-stabilizer/latest.json").Host == "www.torsavel.example", "Update host");
        string[] badUrls = {
            "http://www.torsavel.example/ndi-stabilizer/latest.json",
            "https://torsavel.example/ndi-stabilizer/latest.json",
            "https://www.torsavel.example:444/ndi-stabilizer/latest.json",
            "https://user@www.torsavel.example/ndi-stabilizer/latest.json",
            "https://www.torsavel.example/other/latest.json",
            "https://www.torsavel.example/ndi-stabilizer/../outside.exe",
            "https://www.torsavel.example/ndi-stabilizer/a.exe?x=1",
            "https://www.torsavel.example/ndi-stabilizer/a.exe#x",
            "https://www.torsavel.example/ndi-stabilizer/%2e%2e%2foutside.exe"
        };
        foreach (string badUrl in badUrls)
        {
            Reject(delegate { UpdateChecker.ValidateUrl(badUrl); }, "URL");
        }
        string json = "{\"version\":\"0.6.0.0\",\"downloadUrl\":\"https://www.torsavel.example/ndi-stabilizer/NDI-Signal-Stabilizer-Setup-0.6.exe\",\"releaseNotesUrl\":\"https://www.torsavel.example/ndi-stabilizer/release-notes-0.6.html\",\"sha256\":\"" + new string('a', 64) + "\"}";
        using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
        {
            Check(UpdateChecker.ReadManifest(stream).Version == "0.6.0.0", "Manifest parsing");
        }
        Reject(delegate
        {
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json.Replace(new string('a', 64), "bad")))) { UpdateChecker.ReadManifest(stream); }
        }, "hash");
        Reject(delegate
        {
            // 65537 zero bytes sit one byte over the limit.
            using (MemoryStream stream = new MemoryStream(new byte[65537])) { UpdateChecker.ReadManifest(stream); }
        }, "manifest size");
    }
}

[DataContract]
internal sealed class UpdateRelease
{
    /// <summary>
    /// Name sets the JSON key, and Order fixes the order of the written fields.
    /// </summary>
    [DataMember(Name = "version", Order = 0)] public string Version;
    [DataMember(Name = "downloadUrl", Order = 1)] public string DownloadUrl;
    [DataMember(Name = "releaseNotesUrl", Order = 2)] public string ReleaseNotesUrl;
    [DataMember(Name = "sha256", Order = 3)] public string Sha256;
}

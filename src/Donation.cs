/*
 * Fetches a short text file over HTTPS, checks that its content is a single https link, and opens
 * that link in the default browser. The source address is checked through
 * UpdateChecker.ValidateUrl and the fetched link through ValidateLink, so both pass a check before
 * Process.Start runs. DonationTests runs both checks against one accepted input and several
 * rejected ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

// The donation link is a plain-text file beside the update manifest, so it can change without a release.
internal static class DonationLink
{
    internal const string SourceUrl = UpdateChecker.BaseUrl + "donate.txt";

    internal static Uri ValidateSource(string value)
    {
        // A rejection from UpdateChecker.ValidateUrl is rethrown with a donation-specific message;
        // other exceptions pass through unchanged.
        try { return UpdateChecker.ValidateUrl(value); }
        catch (InvalidDataException) { throw new InvalidDataException(L.T("Nicht erlaubte Adresse fuer den Spendenlink.")); }
    }

    // Exactly one absolute https link on the standard port, without user info.
    internal static Uri ValidateLink(string value)
    {
        Uri uri;
        // Trimming lets a trailing line break from the file pass, as the test's \r\n shows. Any
        // whitespace left inside, such as two links separated by a space, then fails the \s check.
        string text = (value ?? "").Trim();
        if (Regex.IsMatch(text, @"\s") || !Uri.TryCreate(text, UriKind.Absolute, out uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0)
        {
            throw new InvalidDataException(L.T("Ungueltiger Spendenlink."));
        }
        return uri;
    }

    internal static Uri Fetch(string url)
    {
        // This sets the protocol for the whole process, not just for this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ValidateSource(url));
        // A redirect either raises a WebException or returns a non-200 status. In both cases body
        // stays null and the fetch fails.
        request.AllowAutoRedirect = false;
        request.Timeout = 10000;
        request.ReadWriteTimeout = 10000;
        request.UserAgent = "NDI-Signal-Stabilizer/" + UpdateChecker.CurrentVersion;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        string body = null;
        try
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream data = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while (data.Length <= 4096 && (read = stream.Read(buffer, 0, buffer.Length)) > 0) data.Write(buffer, 0, read);
                if (response.StatusCode == HttpStatusCode.OK && data.Length <= 4096) body = Encoding.UTF8.GetString(data.ToArray());
            }
        }
        catch (WebException) { }
        catch (IOException) { }
        // Network and stream errors, swallowed above, end here as the same load error as a non-200
        // status or an oversized body.
        if (body == null) { throw new InvalidDataException(L.T("Spendenlink konnte nicht geladen werden.")); }
        return ValidateLink(body);
    }

    internal static async Task OpenAsync(Form owner)
    {
        try
        {
            // The blocking download runs on the thread pool, and the await returns to the caller's
            // context before the browser is started.
            Uri link = await Task.Run(() => Fetch(SourceUrl));
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Every failure, including a rejected link, ends in this message box unless the owning
            // form is already disposed.
            if (!owner.IsDisposed) { MessageBox.Show(owner, L.T("Der Spendenlink konnte nicht geoeffnet werden. Bitte spaeter erneut versuchen."), L.T("Spenden")); }
        }
    }
}

internal static class DonationTests
{
    internal static void Run()
    {
        if (DonationLink.ValidateLink("https://www.paypal.example/donate/?hosted_button_id=ABC123\r\n").Host != "www.paypal.example") { throw new Exception("Donation link"); }
        string[] badLinks = {
            "", "http://www.paypal.example/donate", "https://www.paypal.example:8443/donate", "https://user@www.paypal.example/donate",
            "https://www.paypal.example/donate https://other.example/", "https://www.paypal.example/do nate", "/donate", "javascript:alert(1)"
        };
        foreach (string badLink in badLinks)
        {
            string invalid = badLink;
            // Each delegate captures its own copy of the loop value.
            UpdateTests.Reject(delegate { DonationLink.ValidateLink(invalid); }, "donation link");
        }
        UpdateTests.Reject(delegate { DonationLink.ValidateSource("https://www.torsavel.example/other/donate.txt"); }, "donation source");
    }
}

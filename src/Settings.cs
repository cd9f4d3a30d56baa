/*
 * Defines the XML-serialised settings (five channels plus language and startup flags) and stores
 * them per user under local application data. Read deserialises a file and normalises it. Load
 * adds recovery from a .bak copy and otherwise returns defaults with a warning. Write serialises
 * to a temporary file and then swaps it in, keeping the previous file as .bak.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

// Persisted settings for the five fixed stabilizer sources.
// ProcessingMode: 0 Auto, 1 GPU required, 2 CPU only.
public sealed class ChannelSettings
{
    public string SourceName = "";
    public string SourceUrl = "";
    public string OutputName = "";
    /// <summary>
    /// These defaults are the same values Normalize substitutes for out-of-range settings.
    /// </summary>
    public int Resolution = 0, FrameRate = 2, ProcessingMode = 0;
    public bool Audio;
}

// A single application-wide settings file contains every stabilizer source.
public sealed class AppSettings
{
    public ChannelSettings[] Channels = new ChannelSettings[5];
    public bool RunOnStartup;
    public bool CheckUpdatesOnStartup;
    public string Language = "de";

    public AppSettings()
    {
        for (int n = 0; n < 5; n++) Channels[n] = new ChannelSettings
        {
            OutputName = "NDI Signal Stabilizer - Signal " + (n + 1),
        };
    }

    internal void Normalize()
    {
        // Any language other than en, including null, becomes de.
        if (Language != "en") Language = "de";
        ChannelSettings[] source = Channels;
        // In the new five-slot array, missing or null entries get new channels and entries past
        // the fifth are dropped. Existing channel objects are reused and corrected in place.
        Channels = new ChannelSettings[5];
        for (int i = 0; i < 5; i++)
        {
            ChannelSettings channel = source != null && i < source.Length ? source[i] : null;
            if (channel == null) channel = new ChannelSettings();
            channel.SourceName = channel.SourceName ?? "";
            channel.SourceUrl = channel.SourceUrl ?? "";
            // A blank output name gets the constructor's per-slot default, so slot 0 becomes
            // Signal 1.
            if (String.IsNullOrWhiteSpace(channel.OutputName)) channel.OutputName = "NDI Signal Stabilizer - Signal " + (i + 1);
            if (channel.Resolution < 0 || channel.Resolution > 1) channel.Resolution = 0;
            if (channel.FrameRate < 0 || channel.FrameRate > 5) channel.FrameRate = 2;
            if (channel.ProcessingMode < 0 || channel.ProcessingMode > 2) channel.ProcessingMode = 0;
            Channels[i] = channel;
        }
    }
}

// Private and user-specific: no secrets and no changes to machine-wide locations.
static class SettingsStore
{
    internal static string FilePath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NDI Signal Stabilizer", "settings.xml"); }
    }

    internal static AppSettings Read(string path)
    {
        XmlReaderSettings readerSettings = new XmlReaderSettings();
        // A DTD in the file makes reading throw, and no external resources are resolved.
        readerSettings.DtdProcessing = DtdProcessing.Prohibit;
        readerSettings.XmlResolver = null;
        using (XmlReader reader = XmlReader.Create(path, readerSettings))
        {
            // Elements absent from the file keep the constructor's values, and a deserialised
            // Channels array may have any length until Normalize runs.
            AppSettings result = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(reader);
            result.Normalize();
            return result;
        }
    }

    internal static AppSettings Load(out string warning)
    {
        warning = "";
        // A missing file counts as a first start, so defaults come back with no warning.
        if (!File.Exists(FilePath)) return new AppSettings();
        try { return Read(FilePath); }
        catch (Exception)
        {
            if (File.Exists(FilePath + ".bak"))
            {
                try { var recovered = Read(FilePath + ".bak"); warning = L.T("Einstellungen aus Sicherung wiederhergestellt."); return recovered; }
                catch (Exception) { }
            }
            warning = L.T("Einstellungen konnten nicht gelesen werden. Standardwerte geladen.");
            return new AppSettings();
        }
    }

    internal static void Write(string path, AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The unique temporary name sits next to the target, keeping it on the same volume as
        // File.Replace requires and clear of concurrent writes.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var writerSettings = new XmlWriterSettings();
        writerSettings.Indent = true;
        writerSettings.Encoding = new UTF8Encoding(false);
        try
        {
            using (var writer = XmlWriter.Create(temporary, writerSettings))
                new XmlSerializer(typeof(AppSettings)).Serialize(writer, settings);
            // File.Replace swaps the new content in and moves the old file to .bak. If serialising
            // or moving fails, the finally block removes the temporary file.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/*
 * Checks the built-in self test, the runtime probe on a present and a missing library path, and
 * the command-line manifest writer, which runs as a separate mono process and whose output is read
 * back through UpdateChecker.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void SelfTestPasses() { Assert.Equal(0, SelfTests.Run()); }

    [Fact]
    public void ProbeLoadsTheRuntimeAndRejectsAMissingOne()
    {
        Assert.Equal(0, Ndi.Probe(Path.Combine(Tools.Bin, "Processing.NDI.Lib.x64.dll")));
        Assert.NotEqual(0, Ndi.Probe(Path.Combine(Tools.Bin, "missing", "Processing.NDI.Lib.x64.dll")));
    }

    [Fact]
    public void WritesAnUpdateManifestForAnInstaller()
    {
        // A fresh directory named by a 32-digit GUID keeps runs apart and is deleted with
        // everything in it afterwards.
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), manifest = Path.Combine(directory, "latest.json");
        string installer = Path.Combine(directory, "NDI-Signal-Stabilizer-Setup-0.9.3.exe"), badlyNamed = Path.Combine(directory, "Setup.exe");
        Directory.CreateDirectory(directory);
        try
        {
            File.WriteAllText(installer, "installer"); File.WriteAllText(badlyNamed, "installer");
            int exitCode;
            Tools.Run("mono", "\"" + typeof(Program).Assembly.Location + "\" --write-update-manifest \"" + installer + "\" \"" + manifest + "\"", out exitCode);
            Assert.Equal(0, exitCode);
            using (Stream stream = File.OpenRead(manifest))
            using (SHA256 hasher = SHA256.Create())
            {
                UpdateRelease release = UpdateChecker.ReadManifest(stream);
                // The expected hash is SHA-256 as 64 lower-case hex digits, since BitConverter's
                // dashes are removed.
                Assert.Equal(BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "").ToLowerInvariant(), release.Sha256);
                Assert.Equal(UpdateChecker.BaseUrl + "NDI-Signal-Stabilizer-Setup-0.9.3.exe", release.DownloadUrl);
            }
            Tools.Run("mono", "\"" + typeof(Program).Assembly.Location + "\" --write-update-manifest \"" + badlyNamed + "\" \"" + manifest + "\"", out exitCode);
            // Setup.exe, not named like the first installer, must give exit code 2.
            Assert.Equal(2, exitCode);
        }
        finally { Directory.Delete(directory, true); }
    }
}

/*
 * These tests check the license helpers. They cover entry-name building and parsing, flag files in
 * a temporary folder, values read from an assembly's manifest, and the key made from a DLL name
 * and a MAC. They also check the host version read from the environment. DebugSwitchTests watches
 * real flag files in the shared debug folder, so it shares an xUnit collection with
 * PlatformDebugTests and the two never run at the same time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// This is the driver assembly, whose manifest the version and license-required tests read.
        /// </summary>
        static readonly System.Reflection.Assembly driver = typeof(SOLNOTECLicenseFiles).Assembly;

        [Fact]
        public void EntryNamesParseAndListWithFlags()
        {
            // A fresh GUID-named folder keeps flags from other runs out of list; the finally block
            // deletes it even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "lic" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The expected name uppercases the key, drops the dash from the id and the leading
                // "v" from the version, and joins the fields with "~". A key such as "xyz" gives
                // INVALID-KEY instead.
                string name = SOLNOTECLicenseFiles.entryName("Sku", "ab-12", "id-1", "v1.2", "Toolkit");
                Assert.Equal("AB-12~Sku~id1~1.2~Toolkit", name);
                Assert.Equal("INVALID-KEY~Sku", SOLNOTECLicenseFiles.entryName("Sku", "xyz"));
                // A blank id stays as an empty field between two separators.
                Assert.Equal("FREE~Sku~~2.0", SOLNOTECLicenseFiles.freeName("Sku", "", "2.0"));
                Assert.Equal("SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleSku("Toolkit"));
                Assert.Equal("Toolkit", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Toolkit"));

                // Flags written here are read back by list and parsed into key, id, version and
                // bundle.
                SOLNOTECLicenseFiles.writeFlag(folder, name);
                SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicenseFiles.freeName("Other"));
                SkuKey entry = SOLNOTECLicenseFiles.list(folder).Single(k => k.sku == "Sku");
                Assert.Equal(new[] { "AB-12", "id1", "1.2", "Toolkit" }, new[] { entry.key, entry.id, entry.version, entry.bundle });
                Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.list(folder).Single(k => k.sku == "Other")));
                Assert.False(SOLNOTECLicenseFiles.parse("plain").isEntry);
                // A NO-KEY entry parses to an empty key.
                Assert.Equal("", SOLNOTECLicenseFiles.parse("NO-KEY~Sku").key);

                Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "Flagged"));
                // An ALL flag makes flagExists true for a name that has no flag of its own, here
                // "Flagged".
                SOLNOTECLicenseFiles.writeFlag(folder, "ALL");
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "Flagged"));
                SOLNOTECLicenseFiles.clearFolder(folder);
                Assert.Empty(SOLNOTECLicenseFiles.list(folder));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void DriverVersionAndLicenseRequiredComeFromTheManifest()
        {
            // The test's own assembly gives an empty version and null rather than false, so
            // callers can tell a missing value apart from "not required".
            Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
            Assert.False(SOLNOTECLicenseFiles.licenseRequired(driver));
            Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
        }

        [Fact]
        public void KeyComesFromDllAndMac()
        {
            string mac = SOLNOTECLicenseKey.MAC();
            // The MAC is 17 uppercase characters in colon form. The key is seven dash-joined
            // groups of four uppercase hex digits, ignores the case of both inputs, changes when
            // the MAC's last digit changes, and passes through fileKey unchanged.
            Assert.Matches("^[0-9A-F:]{17}$", mac);
            string key = SOLNOTECLicenseKey.getKey("Driver.dll", "00:10:7f:aa:bb:cc");
            Assert.Matches("^([0-9A-F]{4}-){6}[0-9A-F]{4}$", key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("DRIVER.DLL", "00:10:7F:AA:BB:CC"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("Driver.dll", "00:10:7f:aa:bb:cd"));
            Assert.Equal(key, SOLNOTECLicenseFiles.fileKey(key));
        }

        [Fact]
        public void HostVersionAndAtLeast()
        {
            // This sets the variable for the whole process, and version() reads it back as
            // "2.3.4".
            Environment.SetEnvironmentVariable("CRESTRON_HOSTVER", "2.3.4");
            Assert.Equal("2.3.4", SOLNOTECHomeVersion.version());
            // The first and second numbers are the ones compared: "2.3.4" is 2.3.
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 3));
            // The major number 2 beats 1, so a minor number of 9 does not matter.
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 4));
        }
    }

    /// <summary>
    /// Runs in one collection with PlatformDebugTests, because both create and delete flags in the
    /// same cDebug folder.
    /// </summary>
    [Collection("debug folder")]
    public class DebugSwitchTests
    {
        [Fact]
        public void ModuleOrAllFlagTurnsDebugOnAndOff()
        {
            string module = Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC.Omada.PoE");
            string all = Path.Combine(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
            // Removes leftover flags so the switch starts off.
            File.Delete(module);
            File.Delete(all);
            var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECLicenseFiles).Assembly, "Omada", false))
            {
                debug.onChanged = changes.Enqueue;
                debug.Start();
                Assert.False(debug.isOn);
                Assert.Equal("1.0.0", debug.driverVersion);
                // The module flag and then the ALL flag each turn debug on and, when deleted, off,
                // within 5 seconds each. That gives the change sequence true, false, true, false.
                foreach (string flag in new[] { module, all })
                {
                    File.WriteAllText(flag, "");
                    Assert.True(SpinWait.SpinUntil(() => debug.isOn, 5000));
                    File.Delete(flag);
                    Assert.True(SpinWait.SpinUntil(() => !debug.isOn, 5000));
                }
            }
            Assert.Equal(new[] { true, false, true, false }, changes);
        }
    }
}

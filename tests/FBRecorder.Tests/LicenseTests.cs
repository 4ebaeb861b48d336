/*
 * Starts a local CDSServer on the port of FBConst.CDSUrl for each test, with its data and update
 * folders in a fresh temporary folder, and stops and deletes it in Dispose. The tests cover key
 * formatting, a key the server answers Invalid, how every licence status maps to the limited mode,
 * and offline licences, bare or in their file form, whose signature is not the vendor's.
 */
using System;
using System.IO;
using System.Text;
using FBCDSServer;
using FBRecorderUI;
using FBUtils;
using Newtonsoft.Json;
using Xunit;

namespace FBRecorder.Tests
{
    /// <summary>
    /// The recorder's licence check (005 LicenseManager.cs, CDSLicense) against the licence server
    /// stand-in, which listens where FBConst.CDSUrl points.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "LicenseTests_" + Guid.NewGuid().ToString("N"));
        readonly CDSServer server;

        public LicenseTests()
        {
            server = new CDSServer(Path.Combine(folder, "data"), Path.Combine(folder, "updates"));
            // Only the port is taken from the URL, and the server must be listening before any
            // test reaches CDSLicense.
            server.Start(new Uri(FBConst.CDSUrl).Port);
        }

        public void Dispose()
        {
            server.Stop();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// A licence for this product in every field VerifyLicense reads, signed with bytes that
        /// are no vendor signature.
        /// </summary>
        static LicenceData ForgedLicence()
        {
            return new LicenceData
            {
                LicenceInfo = new MainLicenceInfo { Key = "ABCD-EFGH-IJKL-MNOP", Mode = "Full", IssuedOn = new DateTime(2030, 1, 1), ExpiredOn = "NEVER", Status = "VALID" },
                Product = new RegSysProductInfo { Name = FBConst.ProductNameLong, Version = FBConst.AppVersion, Language = FBConst.AppLangFull },
                Signature = Convert.ToBase64String(new byte[128])
            };
        }

        [Fact]
        public void AKeyInAnyGroupingIsFormattedAndAShortOneRefused()
        {
            string key;
            bool offline;

            // Spaces, case and grouping are normalised: the 16 letters come back as four
            // upper-case groups joined by hyphens, and a plain key is not offline.
            Assert.True(CDSLicense.CheckLicense(" abcd efgh-ijklmnop ", out key, out offline));
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", key);
            Assert.False(offline);
            Assert.Equal(CDSLicense.UnformatLicenseKey("abcdefghijklmnop"), CDSLicense.UnformatLicenseKey(key));

            // Twelve letters are too few, and null is refused without an exception.
            Assert.False(CDSLicense.CheckLicense("ABCD-EFGH-IJKL", out key, out offline));
            Assert.False(CDSLicense.CheckLicense(null, out key, out offline));
        }

        [Fact]
        public void AKeyCheckedOnTheServerIsRefusedAndTheProgramStaysLimited()
        {
            LicenceData data;
            ExtraLicenceDetails extra;

            var res = CDSLicense.CheckLicenseOnServer("ABCD-EFGH-IJKL-MNOP", false, out data, out extra);

            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, res);
            Assert.Null(data);
            // Nothing was taken, so the status stays the one of no licence: every limit applies.
            Assert.True(CDSLicense.IsLicenseLimited(RegSysLicenceStatus.Unknown));
            // Across all statuses, only Valid lifts the limits.
            foreach (RegSysLicenceStatus status in Enum.GetValues(typeof(RegSysLicenceStatus)))
                Assert.Equal(status != RegSysLicenceStatus.Valid, CDSLicense.IsLicenseLimited(status));
        }

        [Fact]
        public void AnOfflineLicenceWithoutAVendorSignatureIsInvalid()
        {
            var json = JsonConvert.SerializeObject(ForgedLicence());
            // The offline file form: a title line, a #### line, the Base64 of the JSON's UTF-16
            // bytes, and a closing #### line, each ended by CRLF.
            var file = "Licence file\r\n####\r\n" + Convert.ToBase64String(Encoding.Unicode.GetBytes(json)) + "\r\n####\r\n";
            RegSysLicenceStatus status;
            LicenceData data;
            ExtraLicenceDetails extra;

            // Both texts are recognised as offline licences, yet the server still answers Invalid
            // for them.
            foreach (var text in new[] { json, file })
            {
                string licence;
                bool offline;
                Assert.True(CDSLicense.CheckLicense(text, out licence, out offline));
                Assert.True(offline);
                Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.CheckLicenseOnServer(licence, true, out data, out extra));
            }

            // Checked locally as well: the forged signature gives Invalid and leaves the status
            // Unknown, and a null signature is Invalid too.
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.VerifyLicense(ForgedLicence(), out status));
            Assert.Equal(RegSysLicenceStatus.Unknown, status);
            var unsigned = ForgedLicence();
            unsigned.Signature = null;
            Assert.Equal(CDSLicense.VerifyLicenseResult.Invalid, CDSLicense.VerifyLicense(unsigned, out status));
        }
    }
}

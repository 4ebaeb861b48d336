/*
 * Checks licence input for the application and turns it into a verification result. CheckLicense
 * sorts raw input into a short product key, which it normalizes and formats, or a JSON licence,
 * given either directly or as base64 text between "####" marker lines. CheckLicenseOnServer then
 * verifies an offline licence locally, asks the server for licence details through CDSRestClient,
 * and runs VerifyLicense on the returned or offline data. VerifyLicense checks the RSA signature,
 * the required fields, the product match, the status and the expiry. ShowLicenseErrorMessage turns
 * a result into a dialog, and the plain data classes mirror the JSON sent to and received from the
 * server.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace FBRecorderUI
{
    #region CDSLicense

    /// <summary>
    /// Static helpers for key formatting, offline licence decoding, verification and error dialogs;
    /// none of them hold state apart from the fixed public key.
    /// </summary>
    class CDSLicense
    {
        /// <summary>
        /// Strips surrounding whitespace, every dash and every space, then lowercases, so "
        /// abcd-EFGH ijkl " becomes "abcdefghijkl"; null input returns null.
        /// </summary>
        public static string UnformatLicenseKey(string license)
        {
            if (license == null)
                return null;
            return license.Trim().Replace("-", "").Replace(" ", "").ToLower();
        }

        /// <summary>
        /// Produces groups of four characters separated by dashes, in upper case, from any spacing
        /// or case of the same key.
        /// </summary>
        public static string FormatLicenseKey(string license)
        {
            if (license == null)
                return null;
            license = UnformatLicenseKey(license);
            // The index steps by 5 because each inserted dash shifts later characters one place
            // right; for 16 characters, dashes go in at 4, 9 and 14, and the loop stops at 19 once
            // i equals the new length, giving "AAAA-BBBB-CCCC-DDDD" with no trailing dash.
            for (int i = 4; i < license.Length; i += 5)
            {
                license = license.Insert(i, "-");
            }
            return license.ToUpper();
        }

        #region offline licence

        /// <summary>
        /// Public RSA parameters (modulus and exponent only), so this key can verify signatures but
        /// cannot create them.
        /// </summary>
        private static RSAParameters rsaParams = new RSAParameters()
        {
            Modulus = Convert.FromBase64String("mEyjXm13vLR6iNqhKBqDCJiP8s9j829rutjU4v2xl4rVL7TB7zAimaQH7Qy31u0pyGTYo9QoiOzPQCC5YnkgZpOKfQ+T2obCPxwdFXC0IuOKySRc608X33Pk1r/Mf+FLSGBR1iZezXASUzYVzUzwWZuphn4rFAVkASjAZtUBbP8="),
            Exponent = Convert.FromBase64String("AQAB"),
        };

        /// <summary>
        /// Returns true only if Signature, decoded from base64, is a valid RSA signature over the
        /// SHA1 hash of the licence serialized as JSON with Signature set to null and encoded as
        /// UTF-16; any exception, such as bad base64, yields false.
        /// </summary>
        private static bool VerifyLicenseSignature(LicenceData licenseData)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool isOk = false;
            try
            {
                // The shallow clone lets Signature be cleared without changing the caller's
                // object; nested objects stay shared, but only the top-level Signature is
                // modified.
                LicenceData ld = licenseData.Clone() as LicenceData;
                byte[] signature = Convert.FromBase64String(ld.Signature);
                // The hash must cover the same JSON that was signed, so the signature field is
                // nulled, and property order and formatting of the serialization have to match the
                // signer's.
                ld.Signature = null;
                string str = JsonConvert.SerializeObject(ld);
                byte[] textInByte = Encoding.Unicode.GetBytes(str);
                // PersistKeyInCsp = false keeps the imported key out of the machine's key
                // container.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider() { PersistKeyInCsp = false })
                {
                    RSA.ImportParameters(rsaParams);
                    var SHA = new SHA1Managed();
                    var hash = SHA.ComputeHash(textInByte);
                    isOk = RSA.VerifyHash(hash, "SHA1", signature);
                }
            }
            catch { }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", isOk);
            return isOk;
        }

        #endregion
        /// <summary>
        /// Outcome of a licence check; ShowLicenseErrorMessage picks a dialog for every value
        /// except Valid, which shows nothing.
        /// </summary>
        internal enum VerifyLicenseResult
        {
            Valid = 0,
            Invalid = 1,
            InvalidProduct = 2,
            Expired = 3,
            Cancelled = 4,
            Blocked = 5,
            Abused = 6,
            ConnectionProblem = 7,
            Missing = 8,
        };

        /// <summary>
        /// Extracts a base64 body from pasted text, decodes it and reads the bytes as UTF-16;
        /// returns null if anything fails, including null input or invalid base64.
        /// </summary>
        internal static string GetLicenseFromBase64(string base64str)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            string str = null;
            try
            {
                // Remove additional text outside base64 string
                var l = new List<string>();
                using (var sr = new StringReader(base64str))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                        l.Add(line.Trim());
                }
                int i = 0;
                int j = l.Count - 1;
                for (int k = 0; k < l.Count; k++)
                {
                    // The start index i becomes the line after a "####" that is followed by a
                    // non-empty line; a later match overrides an earlier one. Example: lines
                    // ["text", "####", "P1", "P2", "####"] give i = 2 and j = 3, so the body is
                    // "P1P2".
                    if (l[k] == "####" && k + 1 < l.Count && l[k + 1].Length > 0)
                        i = k + 1;
                    // A "####" line that is last or followed by an empty line marks where the body
                    // ends. If no markers narrow the range (j < i), the whole input is kept.
                    if (l[k] == "####" && (k + 1 == l.Count || l[k + 1].Length == 0))
                        j = k - 1;
                }
                // When j < i the original input is kept unchanged, including any surrounding text,
                // and the next loop only removes its markers and line breaks.
                if (j >= i)
                {
                    base64str = "";
                    for (int k = i; k <= j; k++)
                    {
                        base64str += l[k];
                    }
                }

                // Remove marker and line break characters
                str = "";
                // Removing '#' also drops marker characters that remain when no marker lines were
                // found, and removing CR/LF joins lines of the unnarrowed input.
                for (int k = 0; k < base64str.Length; k++)
                {
                    if (base64str[k] != '#' && base64str[k] != '\r' && base64str[k] != '\n')
                        str += base64str[k];
                }
                // FromBase64String throws on invalid characters or length, which the catch below
                // turns into a null result.
                var data = Convert.FromBase64String(str);
                // UTF-16 (Encoding.Unicode) matches the encoding used when the signature is
                // checked, so the decoded text is the licence JSON itself.
                str = Encoding.Unicode.GetString(data);
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                str = null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return str;
        }

        /// <summary>
        /// Builds "Name Edition Version (Language)", skipping empty parts; Name "X", Edition "",
        /// Version "2", Language "en" gives "X 2 (en)". Without product data it falls back to the
        /// Unknown resource string.
        /// </summary>
        private static string GetProductFullName(LicenceData licenseData)
        {
            string productFullName = Properties.Resources.Unknown;
            if (licenseData?.Product != null)
            {
                productFullName = licenseData?.Product.Name;
                if (!string.IsNullOrEmpty(licenseData?.Product.Edition))
                    productFullName += $" {licenseData?.Product.Edition}";
                if (!string.IsNullOrEmpty(licenseData?.Product.Version))
                    productFullName += $" {licenseData?.Product.Version}";
                if (!string.IsNullOrEmpty(licenseData?.Product.Language))
                    productFullName += $" ({licenseData?.Product.Language})";
            }
            return productFullName;
        }

        /// <summary>
        /// Shows one OK dialog describing a failed result; the defaults set here are overridden per
        /// case below.
        /// </summary>
        internal static void ShowLicenseErrorMessage(
            Window owner,
            VerifyLicenseResult error,
            LicenceData licenseData,
            bool isOnEnterlicense,
            bool isLicenseFile = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, error {0}", error);

            if (error == VerifyLicenseResult.Valid)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, valid license");
                return;
            }

            var dlgOptions = new BBCustomControlsNew.BBDialogOptions()
            {
                Owner = owner,
                Caption = FBUtils.FBConst.AppNameFriendly,
                Buttons = BBCustomControlsNew.BBMessageBoxButtons.OK,
                Button1Style = BBCustomControlsNew.BBMessageBoxButtonStyle.Default,
            };

            switch (error)
            {
                // Connection problems set no icon and replace the application-name caption with a
                // no-response caption.
                case VerifyLicenseResult.ConnectionProblem:
                    dlgOptions.Caption = Properties.Resources.No_response_from_server;
                    dlgOptions.Text = Properties.Resources.License_state_text_connection_problem;
                    break;
                case VerifyLicenseResult.Invalid:
                case VerifyLicenseResult.Missing:
                    dlgOptions.Icon = BBCustomControlsNew.BBMessageBoxIcon.Err;
                    dlgOptions.Caption = Properties.Resources.Invalid_key;
                    // When isOnEnterlicense is set, the message depends on the input kind: a
                    // licence file turns the single button into the Cancel style, while a key
                    // formats the help link into the text and renames the button to Try again.
                    if (isOnEnterlicense)
                    {
                        if (isLicenseFile)
                        {
                            dlgOptions.Text = Properties.Resources.License_state_text_invalid_file;
                            dlgOptions.Caption = Properties.Resources.Invalid_license_file;
                            dlgOptions.Button1Style = BBCustomControlsNew.BBMessageBoxButtonStyle.Cancel;
                        }
                        else
                        {
                            dlgOptions.Text = string.Format(Properties.Resources.License_state_text_invalid_1_p, MainWindow.LicenseHelpLink);
                            dlgOptions.Button1Name = Properties.Resources.Try_again;
                        }
                    }
                    else
                    {
                        dlgOptions.Text = Properties.Resources.License_state_text_invalid_2;
                    }
                    break;
                case VerifyLicenseResult.InvalidProduct:
                    dlgOptions.Caption = Properties.Resources.Incorrect_key;
                    // The message names the product the key belongs to, built from licenseData,
                    // next to this application's long name.
                    dlgOptions.Text = string.Format(Properties.Resources.License_state_text_incorrect_product, GetProductFullName(licenseData), FBUtils.FBConst.AppNameLong);
                    dlgOptions.Button1Name = Properties.Resources.Try_again;
                    break;
                case VerifyLicenseResult.Blocked:
                    dlgOptions.Caption = Properties.Resources.License_blocked;
                    dlgOptions.Text = Properties.Resources.License_state_text_blocked;
                    break;
                case VerifyLicenseResult.Abused:
                    dlgOptions.Caption = Properties.Resources.Key_already_in_use;
                    dlgOptions.Text = Properties.Resources.License_state_text_abused;
                    break;
                case VerifyLicenseResult.Expired:
                    dlgOptions.Caption = Properties.Resources.License_has_expired;
                    dlgOptions.Text = Properties.Resources.License_state_text_expired;
                    break;
                // Results with no case of their own, such as Cancelled, keep the application-name
                // caption and show the undefined-problem text.
                default:
                    dlgOptions.Text = Properties.Resources.Undefined_problem;
                    break;
            }

            BBCustomControlsNew.BBDialog.Show(dlgOptions);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Checks only the format of the input, not its signature. On success, formattedLicense
        /// holds either the dashed key or the licence JSON text, decoded first when the input was
        /// base64, and isOfflineLicense tells which.
        /// </summary>
        internal static bool CheckLicense(string license, out string formattedLicense, out bool isOfflineLicense)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool isOk = false;
            formattedLicense = "";
            isOfflineLicense = false;
            if (license != null)
            {
                // Inputs under 30 characters are treated as keys; a dashed 16-character key is 19
                // characters long, so it still falls here.
                if (license.Length < 30)
                {
                    // Most likely it's a product key
                    license = CDSLicense.UnformatLicenseKey(license);
                    // Only keys of exactly 16 characters after removing dashes and spaces are
                    // accepted; "abcd efgh ijkl mnop" becomes "ABCD-EFGH-IJKL-MNOP".
                    if (license.Length == 16)
                    {
                        formattedLicense = CDSLicense.FormatLicenseKey(license);
                        isOk = true;
                    }
                }
                else
                {
                    // It seems as a serialized JSON licence
                    LicenceData ld = null;
                    try
                    {
                        ld = JsonConvert.DeserializeObject<LicenceData>(license);
                        // JSON that parses but lacks a licence key is treated as not a licence, so
                        // the base64 path is tried next.
                        if (string.IsNullOrEmpty(ld?.LicenceInfo?.Key))
                            ld = null;
                    }
                    catch
                    {
                    }
                    if (ld == null)
                    {
                        // Check if it's base64 string
                        license = CDSLicense.GetLicenseFromBase64(license);
                        // If GetLicenseFromBase64 returned null, deserialization throws and the
                        // catch leaves ld null, so the check fails.
                        try
                        {
                            ld = JsonConvert.DeserializeObject<LicenceData>(license);
                            if (string.IsNullOrEmpty(ld?.LicenceInfo?.Key))
                                ld = null;
                        }
                        catch
                        {
                        }
                    }

                    if (ld != null)
                    {
                        // Offline licence
                        formattedLicense = license;
                        isOfflineLicense = true;
                        isOk = true;
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", isOk);
            return isOk;
        }

        /// <summary>
        /// Every limit applies unless the licence verified with the status Valid.
        /// </summary>
        internal static bool IsLicenseLimited(RegSysLicenceStatus licenseStatus)
        {
            return licenseStatus != RegSysLicenceStatus.Valid;
        }

        /// <summary>
        /// For an offline licence the key sent to the server comes from inside the licence JSON;
        /// otherwise the input key is sent as is. The final result always comes from VerifyLicense
        /// on whichever licence data is left.
        /// </summary>
        internal static VerifyLicenseResult CheckLicenseOnServer(string license, bool isOfflineLicense, out LicenceData licenseData, out ExtraLicenceDetails extraDetails)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            licenseData = null;
            extraDetails = null;
            string keyForServer = license;
            RegSysLicenceStatus licenseStatus;
            if (isOfflineLicense)
            {
                keyForServer = null;
                try
                {
                    licenseData = JsonConvert.DeserializeObject<LicenceData>(license);
                    // Running inside the try means a JSON text that deserializes to null, and so
                    // makes VerifyLicense throw, is also reported as Invalid.
                    VerifyLicenseResult verifyResult = VerifyLicense(licenseData, out licenseStatus);
                    // Only Invalid stops here; an offline licence that is expired or for another
                    // product still goes on to the server check.
                    if (verifyResult == VerifyLicenseResult.Invalid)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, offline license is invalid");
                        return verifyResult;
                    }

                    keyForServer = licenseData?.LicenceInfo?.Key;
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, failed parsing offline license");
                    return VerifyLicenseResult.Invalid;
                }
            }
             
            // The request runs on a thread-pool task, and the caller blocks until it finishes; the
            // client is disposed after the single call.
            LicenceDetailsResult licenceDetailsResult = Task.Run(() =>
            {
                using (var cdsClient = new CDSRestClient())
                {
                    return cdsClient.GetLicenseDetails(keyForServer);
                }
            }).Result;
            if (licenceDetailsResult == null)
            {
                // A null result means the request failed. For a plain key this is a connection
                // problem, but an offline licence falls through and is verified from its own local
                // data, so it works without the server.
                if (!isOfflineLicense)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with ConnectionProblem");
                    return VerifyLicenseResult.ConnectionProblem;
                }
            }
            else
            {
                // Any answer from the server other than Success makes the licence Invalid, even if
                // the offline licence verified locally.
                if (licenceDetailsResult.Result != (int)LicenceDetailsResults.Success)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Invalid");
                    return VerifyLicenseResult.Invalid;
                }

                // On success the server's copy replaces the locally parsed offline data, so that
                // copy is what gets verified.
                licenseData = licenceDetailsResult?.ProductLicence;
                extraDetails = licenceDetailsResult?.ExtraDetails;
            }

            if (licenseData == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Invalid, null data");
                return VerifyLicenseResult.Invalid;
            }

            // The status from VerifyLicense is not passed on; callers get only the summary result.
            VerifyLicenseResult res = VerifyLicense(licenseData, out licenseStatus);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: signature present and valid,
        /// required fields present, product name, version and language matching this build, expiry
        /// readable, then status mapping and the expiry date.
        /// </summary>
        internal static VerifyLicenseResult VerifyLicense(LicenceData licenseData, out RegSysLicenceStatus licenseStatus)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            licenseStatus = RegSysLicenceStatus.Unknown;

            if (string.IsNullOrEmpty(licenseData.Signature))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no signature");
                return VerifyLicenseResult.Invalid;
            }

            if (!VerifyLicenseSignature(licenseData))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, signature validation failed");
                return VerifyLicenseResult.Invalid;
            }

            if (licenseData.Product == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no product info");
                return VerifyLicenseResult.Invalid;
            }

            if (licenseData.LicenceInfo == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license info");
                return VerifyLicenseResult.Invalid;
            }

            if (string.IsNullOrEmpty(licenseData.LicenceInfo.Key))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license key");
                return VerifyLicenseResult.Invalid;
            }

            if (string.IsNullOrEmpty(licenseData.LicenceInfo.Mode))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license mode");
                return VerifyLicenseResult.Invalid;
            }

            // A default IssuedOn means the date was missing from the JSON.
            if (licenseData.LicenceInfo.IssuedOn == default)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect license issued on");
                return VerifyLicenseResult.Invalid;
            }

            // The name and language compare without regard to case; the version at 421 must match
            // exactly.
            if (licenseData.Product.Name.ToLower() != FBUtils.FBConst.ProductNameLong.ToLower())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product name");
                return VerifyLicenseResult.InvalidProduct;
            }

            if (licenseData.Product.Version != FBUtils.FBConst.AppVersion)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product version");
                return VerifyLicenseResult.InvalidProduct;
            }
            if (licenseData.Product.Language.ToLower() != FBUtils.FBConst.AppLangFull.ToLower())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product language");
                return VerifyLicenseResult.InvalidProduct;
            }

            // An ExpiredOn of "never" in any case keeps MaxValue, so the date check at the end
            // never fires; any other value must parse to a non-default date in the current
            // culture, or the licence is Invalid.
            DateTime expiredOn = DateTime.MaxValue;
            if (licenseData.LicenceInfo.ExpiredOn.ToUpper() != "NEVER" && (!DateTime.TryParse(licenseData.LicenceInfo.ExpiredOn, out expiredOn) || expiredOn == default))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect license expired on");
                return VerifyLicenseResult.Invalid;
            }

            VerifyLicenseResult res = VerifyLicenseResult.Valid;
            // Invariant-culture upper-casing keeps the comparison of status strings independent of
            // the user's locale.
            string licStatus = licenseData.LicenceInfo.Status.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            switch (licStatus)
            {
                case "VALID":
                    licenseStatus = RegSysLicenceStatus.Valid;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Valid");
                    break;
                // Beta and guest statuses still give a Valid result; only licenseStatus tells them
                // apart, for example for IsLicenseLimited.
                case "BETA":
                    licenseStatus = RegSysLicenceStatus.ValidBeta;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidBeta");
                    break;
                case "GUEST":
                    licenseStatus = RegSysLicenceStatus.ValidGuest;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest");
                    break;
                case "GUEST2":
                    licenseStatus = RegSysLicenceStatus.ValidGuest2;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest2");
                    break;
                case "EXPIRED":
                    licenseStatus = RegSysLicenceStatus.Expired;
                    res = VerifyLicenseResult.Expired;
                    if (expiredOn >= DateTime.Now)
                        expiredOn = DateTime.Now.AddDays(-1);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Expired");
                    break;
                case "CANCELLED":
                    licenseStatus = RegSysLicenceStatus.Cancelled;
                    res = VerifyLicenseResult.Cancelled;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Cancelled");
                    break;
                case "ABUSED":
                    licenseStatus = RegSysLicenceStatus.Abused;
                    res = VerifyLicenseResult.Abused;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Abused");
                    break;
                case "ABUSEDREPEAT":
                    licenseStatus = RegSysLicenceStatus.AbusedRepeat;
                    res = VerifyLicenseResult.Abused;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status AbusedRepeat");
                    break;
                case "BLOCKED":
                    licenseStatus = RegSysLicenceStatus.Blocked;
                    res = VerifyLicenseResult.Blocked;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Blocked");
                    break;
                // Status strings not listed here give Invalid with status Unknown.
                default:
                    licenseStatus = RegSysLicenceStatus.Unknown;
                    res = VerifyLicenseResult.Invalid;
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Unknown license status: {0}", licStatus);
                    break;
            }
            // The date check covers every status that gave a Valid result, so a "GUEST" licence
            // whose ExpiredOn is in the past ends up Expired with status Expired.
            if (res == VerifyLicenseResult.Valid && expiredOn < DateTime.Now)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, license has expired");
                licenseStatus = RegSysLicenceStatus.Expired;
                res = VerifyLicenseResult.Expired;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "License status: {0}", licenseStatus);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
    }

    #endregion

    #region CDSRestClient

    /// <summary>
    /// Result codes in server replies; only Success is compared against in this code.
    /// </summary>
    public enum LicenceDetailsResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
    };

    public enum LicenceState
    {
        Valid = 0,
        Expired = 1,
        Invalid = 2,
        Missing = 3,
    };

    /// <summary>
    /// Licence status parsed from the licence's Status string by VerifyLicense; Unknown stands for
    /// an unrecognized or not yet checked status.
    /// </summary>
    public enum RegSysLicenceStatus
    {
        Unknown = -1,
        Valid = 0,
        ValidBeta = 1,
        ValidGuest = 2,
        ValidGuest2 = 3,
        Expired = 4,
        Cancelled = 5,
        Abused = 6,
        AbusedRepeat = 7,
        Blocked = 8,
    };

    /// <summary>
    /// Request body posted to the server when creating a guest licence.
    /// </summary>
    public class RegSysGuestLicenceData
    {
        public string ProductName { get; set; }
        public string HardwareId { get; set; }
    }

    /// <summary>
    /// Request body for the licence details request; the key may be a plain product key or the key
    /// taken from an offline licence.
    /// </summary>
    public class RegSysLicenceDetailsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string ComputerName { get; set; }
    };

    public class GuestLicenceResult
    {
        public int Result { get; set; }
        public string LicenceKey { get; set; }
    };

    /// <summary>
    /// Reply to the licence details request; Result holds a LicenceDetailsResults value, and
    /// ProductLicence is verified like an offline licence.
    /// </summary>
    public class LicenceDetailsResult
    {
        public int Result { get; set; }
        public LicenceData ProductLicence { get; set; }
        public ExtraLicenceDetails ExtraDetails { get; set; }
    };

    /// <summary>
    /// Licence document as serialized JSON; the property set and its order are part of what the
    /// signature covers, because VerifyLicenseSignature re-serializes this object.
    /// </summary>
    public class LicenceData : ICloneable
    {
        public MainLicenceInfo LicenceInfo { get; set; }
        public RegSysProductInfo Product { get; set; }
        public ContactInfo Contact { get; set; }
        public List<LinkedLicence> LinkedLicences { get; set; }
        public string LocalizeNote { get; set; }
        /// <summary>
        /// Base64 RSA signature over this object's JSON with Signature itself null.
        /// </summary>
        public string Signature { get; set; }
        /// <summary>
        /// MemberwiseClone is shallow: the clone shares LicenceInfo, Product, Contact and the
        /// LinkedLicences list with the original.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    public class ExtraLicenceDetails
    {
        public bool AllowAlphaUpdates { get; set; }
    }

    public class MainLicenceInfo : ICloneable
    {
        public string Key { get; set; }
        public string ExpiredOn { get; set; }
        public string IssuedBy { get; set; }
        public DateTime IssuedOn { get; set; }
        public string Source { get; set; }
        public string Owner { get; set; }
        public string Type { get; set; }
        public string Mode { get; set; }
        public string OrderNumber { get; set; }
        public string OwnerEmail { get; set; }
        public DateTime? PaidTill { get; set; }
        public string TeamName { get; set; }
        public bool Verified { get; set; }
        public string Status { get; set; }
        public bool IsCompany { get; set; }
        public object Clone() => MemberwiseClone();
    }

    public class RegSysProductInfo : ICloneable
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Edition { get; set; }
        public string Language { get; set; }
        public object Clone() => MemberwiseClone();
    }

    public class ContactInfo : ICloneable
    {
        public string HomeUrl { get; set; }
        public string SupportUrl { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
        public string SalesEmail { get; set; }
        public object Clone() => MemberwiseClone();
    }

    public class LinkedLicence : ICloneable
    {
        public LinkedLicenceInfo Licence { get; set; }
        public RegSysProductInfo Product { get; set; }
        public object Clone() => MemberwiseClone();
    }

    public class LinkedLicenceInfo : ICloneable
    {
        public string Key { get; set; }
        public string ExpiredOn { get; set; }
        public string IssuedBy { get; set; }
        public DateTime IssuedOn { get; set; }
        public string Source { get; set; }
        public string Owner { get; set; }
        public string Type { get; set; }
        public string Mode { get; set; }
        public string OrderNumber { get; set; }
        public string Server { get; set; }
        public object Clone() => MemberwiseClone();
    }

    /// <summary>
    /// Client for the licence server; the base address ends in "/api/", so the relative paths below
    /// such as "licence/getlicence" resolve beneath it.
    /// </summary>
    public class CDSRestClient : PrideVex.RESTClient
    {
        public CDSRestClient() : base()
        {
            httpClient.BaseAddress = new Uri(FBUtils.FBConst.CDSUrl + "/api/");
        }

        /// <summary>
        /// Asks the server for a guest licence for this product and machine; returns null if the
        /// request throws.
        /// </summary>
        public GuestLicenceResult CreateGuestLicense()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            GuestLicenceResult result = null;
            try
            {
                RegSysGuestLicenceData licenseData = new RegSysGuestLicenceData()
                {
                    ProductName = FBUtils.FBConst.ProductNameShort,
                    HardwareId = PrideVex.BBHardwareId.LongValue.ToString()
                };

                // Blocking on Result wraps failures in an exception that the catch logs, leaving
                // result null.
                result = PostAsync<GuestLicenceResult>("licence/createguestlicence", licenseData).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }

        /// <summary>
        /// Posts the key with this machine's hardware id and name and returns the server's reply,
        /// or null on any failure; CheckLicenseOnServer treats that null as a connection problem
        /// for plain keys.
        /// </summary>
        public LicenceDetailsResult GetLicenseDetails(string licenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            LicenceDetailsResult result = null;
            try
            {
                RegSysLicenceDetailsParams licenseData = new RegSysLicenceDetailsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = PrideVex.BBHardwareId.LongValue.ToString(),
                    ComputerName = Environment.MachineName
                };

                result = PostAsync<LicenceDetailsResult>("licence/getlicence", licenseData).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }
    }

    #endregion
}

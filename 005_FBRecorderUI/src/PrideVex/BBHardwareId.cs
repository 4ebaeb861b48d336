/*
 * Builds a machine fingerprint from WMI hardware data and exposes it both as a Guid and as a long,
 * each computed on first read and then cached in a static field. Both paths go through GenerateId,
 * which joins the computer-system UUID, the baseboard manufacturer, product and serial, and the
 * serial of the physical disk holding the system drive, ASCII-encodes the text and hashes it. The
 * Guid uses the 16-byte MD5 digest directly; the long folds three 8-byte words of the 32-byte
 * SHA-256 digest together with XOR. A WMI read that fails or yields nothing contributes an empty
 * string rather than throwing, so the result depends on which lookups succeed.
 */
using BBLogLibraryCore;
using System;
using System.IO;
using System.Text;
using System.Management;
using System.Security.Cryptography;
using System.Reflection;

namespace PrideVex
{
    /// <summary>
    /// Generate hardware PC id
    /// </summary>
    internal class BBHardwareId
    {
        /// <summary>
        /// Returns GUID
        /// </summary>
        internal static Guid Value
        {
            // Guid.Empty marks the value as not yet computed; the first read runs the WMI queries
            // and hashing, and later reads return the stored value.
            get
            {
                if (_value == Guid.Empty)
                {
                    _value = GenerateIdGuid();
                }
                return _value;
            }
        }

        private static Guid _value = Guid.Empty;

        /// <summary>
        /// Generates GUID
        /// </summary>
        private static Guid GenerateIdGuid()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // MD5 yields exactly 16 bytes, the length the Guid(byte[]) constructor requires.
            Guid val = new Guid(GenerateId(new MD5CryptoServiceProvider()));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return val;
        }

        /// <summary>
        /// Returns Long
        /// </summary>
        internal static long LongValue
        {
            // 0 marks the value as not yet computed; the first read builds it and later reads
            // reuse it.
            get
            {
                if (_longValue == 0)
                {
                    _longValue = GenerateIdLong();
                }
                return _longValue;
            }
        }

        private static long _longValue = 0;

        /// <summary>
        /// Generates Long
        /// </summary>
        private static long GenerateIdLong()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            byte[] val = GenerateId(new SHA256CryptoServiceProvider());
            // Reads the 8-byte words starting at offsets 0, 8 and 24 of the 32-byte SHA-256
            // digest, in the platform's byte order, and XORs them into one long.
            long val1 = BitConverter.ToInt64(val, 0);
            long val2 = BitConverter.ToInt64(val, 8);
            long val3 = BitConverter.ToInt64(val, 24);
            long val4 = (val1 ^ val2 ^ val3);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return val4;
        }

        /// <summary>
        /// Generates id
        /// </summary>
        private static byte[] GenerateId(HashAlgorithm hash)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Order matters: the same values joined in another order hash differently. A lookup
            // that failed returns an empty string and simply drops out, so a missing disk serial
            // still yields a hash, just a different one.
            string hashString = (csUUID() + baseId() + diskId());

            BBLog.Info(MethodBase.GetCurrentMethod(), "Got val");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
            var enc = new System.Text.ASCIIEncoding();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
            // ASCIIEncoding replaces every non-ASCII character with '?', so WMI strings that
            // differ only in such characters produce the same bytes.
            byte[] plainBytes = enc.GetBytes(hashString);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
            byte[] val = hash.ComputeHash(plainBytes);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return val;
        }

        /// <summary>
        /// Returns cpuId
        /// </summary>
        private static string cpuId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Tries Win32_Processor properties in turn; a non-empty UniqueId, or failing that
            // ProcessorId, is returned as is.
            string val = identifier("Win32_Processor", "UniqueId");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
            if (val == "")
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                val = identifier("Win32_Processor", "ProcessorId");

                if (val == "")
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                    // Name is used, or Manufacturer when Name is empty, and MaxClockSpeed is
                    // appended in both cases.
                    val = identifier("Win32_Processor", "Name");

                    if (val == "")
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                        val = identifier("Win32_Processor", "Manufacturer");
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                    // For example, Name "X" and MaxClockSpeed "3000" give "X3000".
                    val += identifier("Win32_Processor", "MaxClockSpeed");
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return val;
        }

        /// <summary>
        /// Returns csUUID
        /// </summary>
        private static string csUUID()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            string val = identifier("Win32_ComputerSystemProduct", "UUID");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return val;
        }

        /// <summary>
        /// Returns baseId
        /// </summary>
        private static string baseId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // identifier joins the three trimmed properties of the first board that gives a
            // non-empty result, e.g. "A", "B" and "C" give "ABC".
            string val = identifier("Win32_BaseBoard", "Manufacturer", "Product", "SerialNumber");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return val;
        }

        /// <summary>
        /// Returns diskId
        /// </summary>
        private static string diskId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");

                // Walks each physical drive, its partitions and their logical disks to find the
                // drive that carries the system directory.
                using (var mc = new ManagementClass("Win32_DiskDrive"))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                    ManagementObjectCollection moc = mc.GetInstances();

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                    foreach (ManagementObject mo in moc)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                        foreach (ManagementObject partition in
                            mo.GetRelated("Win32_DiskPartition"))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                            foreach (ManagementObject disk in
                                partition.GetRelated("Win32_LogicalDisk"))
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log6");
                                // For example, a system directory of C:\Windows\system32 gives
                                // root "C:\" and, after trimming backslashes, "C:", the form a
                                // logical disk's DeviceId takes.
                                string root = Path.GetPathRoot(
                                      Environment.SystemDirectory).Trim('\\');

                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log7");
                                // Compared in lower case so drive-letter case does not matter; the
                                // first match returns that physical drive's trimmed SerialNumber
                                // and ends all the loops.
                                if (disk["DeviceId"].ToString().ToLower()
                                                    == root.ToLower())
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");
                                    return mo["SerialNumber"].ToString().Trim();
                                }

                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log8");
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any WMI failure, including a null DeviceId or SerialNumber making ToString
                // throw, is logged and leads to the empty result below.
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");
            // Reached when no logical disk matches the system root or an exception occurred.
            return "";
        }

        /// <summary>
        /// Returns identifier
        /// </summary>
        private static string identifier(
    string wmiClass, params string[] wmiProperties)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The outer try covers creating the class and enumerating its instances; a failure
            // there returns the empty string.
            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
                ManagementClass mc = new ManagementClass(wmiClass);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                ManagementObjectCollection moc = mc.GetInstances();

                BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                foreach (ManagementObject mo in moc)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                    // Per-instance try: if a requested property is null, ToString throws, this
                    // instance is logged and skipped, and the next one is tried.
                    try
                    {
                        string result = "";
                        foreach (string wmiProperty in wmiProperties)
                        {
                            // Trimmed values are joined without separators, so "AB" + "C" and "A"
                            // + "BC" give the same text.
                            result += mo[wmiProperty].ToString().Trim();
                        }
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                        // An instance whose properties are all empty is passed over; the first
                        // non-empty result is returned.
                        if (result != "")
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "In foreach catch block");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");
            // An empty string means that no instance gave a value or that the WMI class could not
            // be queried.
            return "";
        }

    }
}  

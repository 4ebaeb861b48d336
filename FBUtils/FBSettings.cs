using System;
using System.IO;

namespace FBUtils
{
    /// <summary>
    /// Where the programs keep their data: a folder per user under the local application data,
    /// named after the company and the product.
    /// </summary>
    public static class FBSettings
    {
        public static string GetCustomDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), FBConst.CompanyName, FBConst.AppNameLongNS);
        }

        /// <summary>
        /// The full path of a data file; the caller creates its folder.
        /// </summary>
        public static string GetPath(string file)
        {
            return Path.Combine(GetCustomDataPath(), file);
        }
    }
}

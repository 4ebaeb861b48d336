/*
 * Defines the request and response shapes exchanged with the stat service. Each params class pairs
 * licence key, hardware id and version with one kind of payload, and each result class wraps a
 * single status value. RegSysCommonStat extends the shared base record with crash, install and
 * extra-info lists. It can be built from any FBCommonStatBase by copying the values of same-named
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using BBLogLibraryCore;
using Newtonsoft.Json;
using FBUtils;

namespace FBRecorderUI
{
    public class RegSysMovieStatItem
    {
        public String n { get; set; }
        public String t { get; set; }
        public String v { get; set; }
    }

    public class RegSysMovieStat
    {
        public List<RegSysMovieStatItem> Items { get; set; }
    }

    public class RegSysMovieStatsParams
    {
        public String LicenceKey { get; set; }
        public String HardwareId { get; set; }
        public String Version { get; set; }
        public List<RegSysMovieStat> MovieStats { get; set; }
    }

    public class AddMovieStatResult
    {
        public AddMovieStatResults Result { get; set; }
    }

    /// <summary>
    /// One usage counter: an action name paired with a 64-bit count.
    /// </summary>
    public class RegSysUsageStat
    {
        public String Action { get; set; }
        public Int64 Count { get; set; }
    }

    public class RegSysUsageStatsParams
    {
        public String LicenceKey { get; set; }
        public String HardwareId { get; set; }
        public String Version { get; set; }
        public List<RegSysUsageStat> UsageStats { get; set; }
    }

    public class AddUsageStatResult
    {
        public AddUsageStatResults Result { get; set; }
    }

    public class FBInstalledInfoItem
    {
        public String Name { get; set; }
        public String Version { get; set; }
        public DateTime InstallDate { get; set; }
    }

    public class ExtraInfoItem
    {
        public String Name { get; set; }
        public String Type { get; set; }
        public String Value { get; set; }
    }

    public class RegSysCommonStat : FBCommonStatBase
    {
        public List<FBCrashItem> crashStats { get; set; }
        public List<FBInstalledInfoItem> FBInstalledInfo { get; set; }
        public String LanguageCode { get; set; }
        public List<ExtraInfoItem> ExtraInfoItems { get; set; }

        /// <summary>
        /// Compares every property of this object with every property of srcObj and copies the
        /// value wherever the names match, so the cost is the product of the two property counts.
        /// Matching is by name only; property types are not compared. Properties found only on this
        /// class, such as LanguageCode, keep their default null unless srcObj's runtime type also
        /// has a property of that name.
        /// </summary>
        public RegSysCommonStat(FBCommonStatBase srcObj)
        {
            // Reading srcObj's properties once, outside the loops, avoids rebuilding that
            // collection for every property of this object.
            var srcObjProps = TypeDescriptor.GetProperties(srcObj);
            foreach (PropertyDescriptor regSysCommonStatProp in TypeDescriptor.GetProperties(this))
            {
                foreach (PropertyDescriptor srcObjProp in srcObjProps)
                {
                    if (regSysCommonStatProp.Name == srcObjProp.Name)
                    {
                        regSysCommonStatProp.SetValue(this, srcObjProp.GetValue(srcObj));
                    }
                }
            }
        }
    }

    public class RegSysCommonStatsParams
    {
        public String LicenceKey { get; set; }
        public String HardwareId { get; set; }
        public String Version { get; set; }
        public RegSysCommonStat CommonStat { get; set; }
    }

    public class AddCommonStatResult
    {
        public AddCommonStatResults Result { get; set; }
    }
}

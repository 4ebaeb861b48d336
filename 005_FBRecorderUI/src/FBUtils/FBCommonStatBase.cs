using System;

namespace FBUtils
{
    /// <summary>
    /// The facts about this computer sent with the common stats; RegSysCommonStat copies them by
    /// name.
    /// </summary>
    public class FBCommonStatBase
    {
        public String OSVersion { get; set; }
        public Boolean Is64BitOS { get; set; }
        public Int32 ProcessorCount { get; set; }
        public String CLRVersion { get; set; }
    }
}

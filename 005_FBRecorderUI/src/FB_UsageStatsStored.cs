/*
 * Pairs an application version with its list of stored usage counts.
 */
using System;
using System.Collections.Generic;

namespace FBRecorderUI
{
    public class FB_UsageStatsStored
    {
        public String Version;
        public List<RegSysUsageStat> Stats;
    }
}

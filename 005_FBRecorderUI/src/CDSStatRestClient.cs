/*
 * Sends three kinds of statistics to the CDS stat service: per-movie records, usage counts and one
 * common stat record. Each public method wraps its payload in a params object with the licence
 * key, this machine's hardware id and the caller's version. It posts that object through the
 * inherited PostAsync and blocks on the task's Result. The constructor must run first so that
 * relative routes such as stats/AddMovieStat resolve against the base address. Every failure is
 * logged and turned into a null return, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using PrideVex;
using BBLogLibraryCore;
using Newtonsoft.Json;
using FBUtils;

namespace FBRecorderUI
{
    public class CDSStatRestClient : RESTClient
    {
        public CDSStatRestClient()
        {
            // The trailing slash on /api/ matters: Uri resolution appends a relative path like
            // stats/AddMovieStat after it, whereas without the slash the last segment would be
            // replaced.
            httpClient.BaseAddress = new Uri(FBConst.CDSStatUrl + @"/api/");
        }

        /// <summary>
        /// Blocks the calling thread until the request finishes, and returns null when the post
        /// throws or the cancel token fires, since the resulting exception is caught below.
        /// </summary>
        public AddMovieStatResult AddMovieStat(String licenseKey, String version, List<RegSysMovieStat> movieStats,
            CancellationToken? cancelToken = null)
        {
            var methodBase = MethodBase.GetCurrentMethod();
            BBLog.Info(methodBase, "Enter");

            AddMovieStatResult result = null;
            try
            {
                // The hardware id is read on every call and sent as the decimal text of its long
                // value.
                var requestParams = new RegSysMovieStatsParams
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    MovieStats = movieStats
                };
                // Waiting on .Result wraps any failure of the task in an AggregateException, which
                // the catch below logs instead of rethrowing.
                result =
                    PostAsync<AddMovieStatResult>(@"stats/AddMovieStat", requestParams, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(methodBase, ex);
            }

            // The null-conditional keeps the exit log working when the call failed and result is
            // still null.
            BBLog.Info(methodBase, "Exit with result: {0}", result?.Result);
            return result;
        }

        /// <summary>
        /// Follows the same flow as AddMovieStat, but for a list of action counts posted to
        /// stats/AddUsageStat.
        /// </summary>
        public AddUsageStatResult AddUsageStat(String licenseKey, String version, List<RegSysUsageStat> usageStats,
            CancellationToken? cancelToken = null)
        {
            var methodBase = MethodBase.GetCurrentMethod();
            BBLog.Info(methodBase, "Enter");

            AddUsageStatResult result = null;
            try
            {
                var requestParams = new RegSysUsageStatsParams
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    UsageStats = usageStats
                };
                result =
                    PostAsync<AddUsageStatResult>(@"stats/AddUsageStat", requestParams, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(methodBase, ex);
            }

            BBLog.Info(methodBase, "Exit with result: {0}", result?.Result);
            return result;
        }

        /// <summary>
        /// Follows the same flow again, but the payload here is one common stat object rather than
        /// a list.
        /// </summary>
        public AddCommonStatResult AddCommonStat(String licenseKey, String version, RegSysCommonStat commonStat,
            CancellationToken? cancelToken = null)
        {
            var methodBase = MethodBase.GetCurrentMethod();
            BBLog.Info(methodBase, "Enter");

            AddCommonStatResult result = null;
            try
            {
                var requestParams = new RegSysCommonStatsParams
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    CommonStat = commonStat
                };
                result =
                    PostAsync<AddCommonStatResult>(@"stats/AddCommonStat", requestParams, null, cancelToken)
                        .Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(methodBase, ex);
            }

            BBLog.Info(methodBase, "Exit with result: {0}", result?.Result);
            return result;
        }

    }
}

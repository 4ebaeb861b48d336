/*
 * Starts the log server process, waits up to about five seconds for its named mutex to appear,
 * then names the main thread and logs the application version.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;

using PrideVex;
using BBLogLibraryCore;

namespace FBRecorderWPFTest
{
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs args)
		{
			base.OnStartup(args);
			BBLog.StartLogger("FBLogServer.exe");
			Mutex log_server_mutex;
			// Polls up to 50 times, 100 ms apart; startup continues even if the mutex never
			// appears.
			for (int i = 50; !Mutex.TryOpenExisting("FlashBack FBLogServer Running", out log_server_mutex) && i > 0; --i)
				Thread.Sleep(100);
			if (log_server_mutex != null)
				log_server_mutex.Dispose();
			BBLog.SetThreadName("main");
			String app_version = BBUtils.GetApplicationVersion();
			BBLog.Info(MethodBase.GetCurrentMethod(), "FlashBack version {0}", app_version);
		}
	}
}

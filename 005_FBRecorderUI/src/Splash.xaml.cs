/*
 * A startup splash window with a progress bar that steps through the SplashState values. The di_
 * methods let other threads drive it: each one marshals its work onto the splash's own dispatcher
 * with a blocking Invoke and does nothing once the window has closed. Ordinary close requests are
 * cancelled, so only the internal Close ends the window, and closing also shuts down its
 * dispatcher.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using BBLogLibraryCore;
using FBTypesCore;
using FBUtils;

namespace FBRecorderUI
{
	public partial class Splash: Window
	{
		private App app;
		private bool closed;
		public IntPtr WndHandle { get; private set; }

		private bool skipClose=true;

		public Splash()
		{
			InitializeComponent();
			Title=FBConst.AppNameLong;
			app=(App)Application.Current;
			// The bar runs from 0 to the number of states minus one; with five states it spans
			// 0..4, and SetState places the bar at the state's integer value.
			progress.Maximum=Enum.GetNames(typeof(SplashState)).Length-1;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{	// Get the window handle so it can be modified in the main window thread
			WndHandle=new WindowInteropHelper(this).EnsureHandle();
		}

		/// <summary>
		/// Hides Window.Close. Only calls made through a Splash reference clear skipClose; a close
		/// through a plain Window reference is still cancelled in OnClosing.
		/// </summary>
		internal new void Close()
		{
			skipClose=false;
			base.Close();
		}

		internal void SetState(SplashState state)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, state: {0}", state);
			progress.Value=(int)state;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		internal void SetVersion(string version)
		{
			version=version.Substring(0, version.LastIndexOf('.'));
			version=version.Substring(0, version.LastIndexOf('.'));	// Remove revision number as well
			lblVersion.Text="V"+version;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if(skipClose)
				e.Cancel=true;
			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			closed=true;
			// Ends the splash thread's message loop. The closed flag makes later di_ calls skip
			// Invoke on the stopped dispatcher.
			Dispatcher.InvokeShutdown();
		}

		internal void di_Close()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if(closed)
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Already closed");
				return;
			}
			// Invoke blocks the calling thread until Close has run on the splash thread.
			Dispatcher.Invoke(new Action(() => Close()));
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		internal void di_Visible(bool visible)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, visible: {0}", visible);
			if(!closed)
				Dispatcher.Invoke(new Action(() => Visibility=visible? Visibility.Visible : Visibility.Hidden));
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		internal void di_SetState(SplashState state)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if(!closed)
				Dispatcher.Invoke(new Action(() => SetState(state)));
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
	}
}

/*
 * Runs a WiX Burn bundle without user input. Run builds the wizard model, starts detection and
 * then blocks until Finish records a status, which it passes to Engine.Quit. When detection
 * completes, the wizard is stepped forward as far as it can go, and reaching the last step flushes
 * its values and starts planning. Plan completion starts apply, and apply completion calls Finish.
 * A negative status from detect or plan calls Finish at once. Apply progress is sent over a
 * channel from the subclass's factory; the channel is created once and then reused.
 */
using Garvanex.Infrastructure.Services;
using Garvanex.Infrastructure.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace Install.Bootstrapper
{
	public abstract class DvrBootstrapperApplication : BootstrapperApplication
	{
		/// <summary>
		/// Run waits on this event, and only Finish sets it.
		/// </summary>
		private readonly ManualResetEvent _finished = new ManualResetEvent(false);
		/// <summary>
		/// Keeps only the first status: any later Finish call returns without changing _status or
		/// calling OnCompleted again.
		/// </summary>
		private bool _isFinishing;
		private int _status;
		private IProgressNotificationService _progressChannel;

		protected abstract string PackageId { get; }

		public virtual bool UninstallOptionsAvailable => true;

		protected Dictionary<string, string> KnownNames { get; set; }

		protected Dictionary<string, Type> KnownFeatureTests { get; set; }

		protected Dictionary<string, Type> KnownPackageTests { get; set; }

		public PackageInfo InstalledPackageInfo { get; protected set; }

		public Phase CompletedPhase { get; private set; }

		public SetupWizardViewModel Model { get; private set; }

		protected virtual void OnInitialize()
		{
		}

		protected abstract ChannelFactory<IProgressNotificationService> GetChannelFactory();

		protected abstract SetupWizardViewModel InitializeModel();

		protected virtual void OnCompleted(int status)
		{
		}

		protected override void Run()
		{
			OnInitialize();
			Model = InitializeModel();
			Engine.Detect();
			// The engine callbacks below drive the rest of the run on their own; Run resumes only
			// after Finish.
			_finished.WaitOne();
			Engine.Quit(_status);
		}

		protected override void OnDetectComplete(DetectCompleteEventArgs args)
		{
			base.OnDetectComplete(args);
			CompletedPhase = Phase.Detect;
			var package = InstalledPackageInfo;
			Engine.Log(LogLevel.Standard, package == null ? "No installed package found."
				: $"Installed package: {package.Id} {package.MsiVersion} {package.Platform} {package.PackageType} {package.Edition}");
			// A negative status is a failed HRESULT; it becomes the exit code and nothing is
			// planned.
			if (args.Status < 0)
			{
				Finish(args.Status);
				return;
			}
			Model.Start();
			// This loop stops at the last step, or at CheckPort when the port check reports the
			// port taken.
			while (Model.CanExecuteNextCommand())
				Model.ExecuteNextCommand();
			if (!Model.IsLastStep)
			{
				Engine.Log(LogLevel.Standard, "Setup stopped at step " + Model.CurrentStep);
				// Stopping before the last step ends the run with status 1602, so neither Plan nor
				// Apply is called.
				Finish(1602);
				return;
			}
			// Values are flushed only once the wizard has reached its last step, and always before
			// Plan.
			Model.FlushValues();
			Engine.Plan(Command.Action);
		}

		protected override void OnPlanComplete(PlanCompleteEventArgs args)
		{
			base.OnPlanComplete(args);
			CompletedPhase = Phase.Plan;
			if (args.Status < 0)
				Finish(args.Status);
			else
				Engine.Apply(IntPtr.Zero);
		}

		/// <summary>
		/// A failed notification is logged and never stops the install.
		/// </summary>
		protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
		{
			base.OnExecuteProgress(args);
			try
			{
				// If CreateChannel throws, the field stays null and creation is tried again on the
				// next progress event. If NotifyProgress throws, the same channel is kept and
				// reused.
				_progressChannel = _progressChannel ?? GetChannelFactory().CreateChannel();
				_progressChannel.NotifyProgress(PackageId, args.OverallPercentage);
			}
			catch (Exception ex)
			{
				Engine.Log(LogLevel.Error, "Progress notification failed: " + ex.Message);
			}
		}

		protected override void OnApplyComplete(ApplyCompleteEventArgs args)
		{
			base.OnApplyComplete(args);
			CompletedPhase = Phase.Apply;
			Finish(args.Status);
		}

		private void Finish(int status)
		{
			if (_isFinishing)
				return;
			_isFinishing = true;
			_status = status;
			// OnCompleted sees the final status before Run is released to call Quit.
			OnCompleted(status);
			_finished.Set();
		}

		protected void LaunchTargetApplication()
		{
			// The variable is formatted first, so any bracketed variable names in it are replaced
			// before the process starts.
			Process.Start(Engine.FormatString(Engine.StringVariables["LaunchTarget"]));
		}

		public virtual string GetInstallFolder()
		{
			// Example: on a 64-bit OS with ProgramFiles64Folder "/opt/" and manufacturer "Vendor",
			// this gives "/opt/Vendor".
			return Path.Combine(GetTargetFolder(), GetManufacturer());
		}

		protected Platform GetPlatform()
		{
			// Depends on the operating system's bitness, not on the bitness of this process.
			return Environment.Is64BitOperatingSystem ? Platform.x64 : Platform.x86;
		}

		protected string GetTargetFolder()
		{
			return Engine.FormatString(GetPlatform() == Platform.x64 ? "[ProgramFiles64Folder]" : "[ProgramFilesFolder]");
		}

		protected string GetManufacturer()
		{
			return Engine.StringVariables["WixBundleManufacturer"];
		}
	}
}

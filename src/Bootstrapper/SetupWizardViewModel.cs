/*
 * Holds the wizard's values and an ordered list of step names, which Start rebuilds from the
 * launch action. Uninstall gets an optional UninstallOptions step. Other actions get
 * InstallFolder, an optional ProductLanguages step and CheckPort. Both lists end with Progress.
 * Moving by index calls a private Enter method on the runtime type named after the new step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
	public abstract class SetupWizardViewModel
	{
		private readonly DvrBootstrapperApplication _ba;
		private readonly List<string> _steps = new List<string>();

		protected SetupWizardViewModel(DvrBootstrapperApplication ba)
		{
			_ba = ba;
			InstallFolder = ba.GetInstallFolder();
			InstallLocale = Locale = CultureInfo.CurrentUICulture.LCID;
			KeepLicense = KeepConfiguration = true;
			HttpPort = 80;
		}

		public string InstallFolder { get; set; }

		public int InstallLocale { get; set; }

		public int Locale { get; set; }

		public bool KeepLicense { get; set; }

		public bool KeepConfiguration { get; set; }

		public int HttpPort { get; set; }

		public virtual bool IsProductLanguagesAvailable => true;

		/// <summary>
		/// Stays -1 until Start runs; reading CurrentStep before that throws because the list index
		/// is out of range.
		/// </summary>
		public int CurrentStepIndex { get; private set; } = -1;

		public string CurrentStep => _steps[CurrentStepIndex];

		public bool IsLastStep => CurrentStepIndex == _steps.Count - 1;

		public abstract void FlushValues();

		public void Start()
		{
			_steps.Clear();
			if (_ba.Command.Action == LaunchAction.Uninstall)
			{
				if (_ba.UninstallOptionsAvailable)
					_steps.Add("UninstallOptions");
			}
			else
			{
				_steps.Add("InstallFolder");
				if (IsProductLanguagesAvailable)
					_steps.Add("ProductLanguages");
				_steps.Add("CheckPort");
			}
			_steps.Add("Progress");
			MoveTo(0);
		}

		public bool CanExecuteNextCommand()
		{
			// Forward moves stop at the last step, and also at CheckPort while the port check
			// returns true.
			return !IsLastStep && (CurrentStep != "CheckPort" || !CanExecuteCheckHttpPortCommand());
		}

		public bool CanExecutePreviousCommand()
		{
			return CurrentStepIndex > 0 && !IsLastStep;
		}

		public void ExecuteNextCommand()
		{
			MoveTo(CurrentStepIndex + 1);
		}

		public void ExecutePreviousCommand()
		{
			MoveTo(CurrentStepIndex - 1);
		}

		/// <summary>
		/// True means the HTTP port is taken.
		/// </summary>
		protected virtual bool CanExecuteCheckHttpPortCommand()
		{
			return false;
		}

		/// <summary>
		/// Calls the runtime type's private "Enter" + step name method, if any, with the previous index.
		/// </summary>
		private void MoveTo(int index)
		{
			var previousStepIndex = CurrentStepIndex;
			CurrentStepIndex = index;
			// A step without a matching method is entered silently. A matching method that takes
			// other parameters makes Invoke throw.
			GetType().GetMethod("Enter" + CurrentStep, BindingFlags.NonPublic | BindingFlags.Instance)
				?.Invoke(this, new object[] { previousStepIndex });
		}
	}
}

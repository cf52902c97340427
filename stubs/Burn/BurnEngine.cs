// A plain stand-in for the Burn engine, the WiX bundle host (a Windows program, not rebuilt): it
// reads Burn's command line, loads the BA through BootstrapperCore's factory, answers its calls
// and exits with the code the BA gives to Quit. Nothing is installed.
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Burn
{
	public class BurnEngine : IBootstrapperEngine
	{
		private const int E_NOTFOUND = unchecked((int)0x80070490);
		private const int E_MOREDATA = unchecked((int)0x800700EA);

		/// <summary>
		/// Both folders are fixed to "/opt/" here, unlike Burn, which sets them to the machine's
		/// Program Files folders.
		/// </summary>
		private readonly Dictionary<string, string> _variables = new Dictionary<string, string>
		{
			{ "ProgramFilesFolder", "/opt/" },
			{ "ProgramFiles64Folder", "/opt/" }
		};
		private readonly ManualResetEvent _quit = new ManualResetEvent(false);
		private Command _command;
		private int _exitCode;

		public BurnEngine(string[] args)
		{
			object command = _command;
			SetField(command, "action", args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase) ? LaunchAction.Uninstall : LaunchAction.Install);
			SetField(command, "display", args.Contains("/quiet", StringComparer.OrdinalIgnoreCase) ? Display.None
				: args.Contains("/passive", StringComparer.OrdinalIgnoreCase) ? Display.Passive : Display.Full);
			_command = (Command)command;
			foreach (var arg in args.Where(a => a.Contains('=')))
				_variables[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
		}

		public IBootstrapperApplication Application { get; private set; }

		public static int Main(string[] args)
		{
			return new BurnEngine(args).Run();
		}

		public int Run()
		{
			Application = new BootstrapperApplicationFactory().Create(this, ref _command);
			Application.OnStartup();
			_quit.WaitOne();
			return _exitCode;
		}

		/// <summary>
		/// Reports success with no packages, unlike Burn, which detects each package of the bundle.
		/// </summary>
		public void Detect(IntPtr hwndParent)
		{
			Application.OnDetectBegin(false, 1);
			Application.OnDetectComplete(0);
		}

		public void Plan(LaunchAction action)
		{
			Log(LogLevel.Standard, "Plan: " + action);
			Application.OnPlanBegin(1);
			Application.OnPlanComplete(0);
		}

		/// <summary>
		/// Executes no packages and reports progress only at 0, 50 and 100 percent before
		/// succeeding, unlike Burn, which runs each planned package.
		/// </summary>
		public void Apply(IntPtr hwndParent)
		{
			Log(LogLevel.Standard, "Apply");
			Application.OnApplyBegin();
			for (var percentage = 0; percentage <= 100; percentage += 50)
				Application.OnExecuteProgress("Package", percentage, percentage);
			Application.OnApplyComplete(0, ApplyRestart.None);
		}

		public void Quit(int dwExitCode)
		{
			_exitCode = dwExitCode;
			_quit.Set();
		}

		public void Log(LogLevel level, string wzMessage)
		{
			Console.WriteLine($"[{level}] {wzMessage}");
		}

		public int GetVariableNumeric(string wzVariable, out long pllValue)
		{
			pllValue = 0;
			if (!_variables.TryGetValue(wzVariable, out var value))
				return E_NOTFOUND;
			pllValue = long.Parse(value);
			return 0;
		}

		public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
		{
			if (!_variables.TryGetValue(wzVariable, out var value))
				return E_NOTFOUND;
			return Fit(value, ref pcchValue, () => Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1));
		}

		public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
		{
			var value = Regex.Replace(wzIn, @"\[([^\[\]]+)\]", m => _variables.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
			return Fit(value, ref pcchOut, () => wzOut.Clear().Append(value));
		}

		public void SetVariableNumeric(string wzVariable, long llValue)
		{
			SetVariable(wzVariable, llValue.ToString());
		}

		public void SetVariableString(string wzVariable, IntPtr wzValue)
		{
			SetVariable(wzVariable, Marshal.PtrToStringUni(wzValue));
		}

		/// <summary>
		/// These calls throw NotSupportedException in this stub, while Burn carries them out.
		/// </summary>
		public void CloseSplashScreen() => throw new NotSupportedException();
		public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
		public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
		public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
		public void GetPackageCount(out int pcPackages) => throw new NotSupportedException();
		public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotSupportedException();
		public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
		public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
		public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
		public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
		public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
		public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotSupportedException();
		public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotSupportedException();

		private static void SetField(object command, string name, object value)
		{
			typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);
		}

		/// <summary>
		/// A buffer too small for the value and its terminator gets E_MOREDATA and the size needed.
		/// </summary>
		private static int Fit(string value, ref int pcch, Action write)
		{
			if (pcch <= value.Length)
			{
				pcch = value.Length + 1;
				return E_MOREDATA;
			}
			write();
			pcch = value.Length;
			return 0;
		}

		private void SetVariable(string name, string value)
		{
			Log(LogLevel.Standard, $"Setting variable '{name}' to value '{value}'");
			_variables[name] = value;
		}
	}
}

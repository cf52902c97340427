/*
 * Runs the bootstrapper from start to finish against the Burn engine stub, both in process through
 * Start and as a separate Mono process. The tests check exit codes and the log the engine writes
 * to standard output. Each test gets its own launch script that touches a mark file, so a launch
 * shows up as that file existing. Parallel runs are turned off: the tests swap Console.Out, share
 * the registry and bind port 80.
 */
using Burn;
using Install.Bootstrapper;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Install.VCAPackage.Tests
{
	public class BootstrapperTests : IDisposable
	{
		private readonly string _mark;
		private readonly string _launchTarget;

		static BootstrapperTests()
		{
			// Runs once for the class, so Mono keeps its registry data under a new temporary
			// folder.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
		}

		public BootstrapperTests()
		{
			var folder = NewFolder();
			_mark = Path.Combine(folder, "launched");
			_launchTarget = Path.Combine(folder, "launch.sh");
			File.WriteAllText(_launchTarget, $"#!/bin/sh\ntouch '{_mark}'\n");
			Process.Start("chmod", "+x " + _launchTarget).WaitForExit();
		}

		private static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		public void Dispose()
		{
			// Passing false means a key that was never created is not an error.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\A&H", false);
		}

		private (int Status, string Log, DvrBootstrapperApplication Ba) Start(params string[] args)
		{
			var stdout = Console.Out;
			var log = new StringWriter();
			// Engine log lines go to Console, so capturing Console.Out gives the log. The finally
			// block restores it even if the run throws.
			Console.SetOut(log);
			try
			{
				// With the stub's "/opt/" folders, the appended manufacturer gives a default
				// install folder of "/opt/Vendor".
				var engine = new BurnEngine(args.Concat(new[] { "WixBundleManufacturer=Vendor", "LaunchTarget=" + _launchTarget }).ToArray());
				return (engine.Run(), log.ToString(), (DvrBootstrapperApplication)engine.Application);
			}
			finally
			{
				Console.SetOut(stdout);
			}
		}

		/// <summary>
		/// The launch target runs on its own, so a launch is given a second to leave its mark.
		/// </summary>
		private bool WasLaunched()
		{
			Thread.Sleep(1000);
			return File.Exists(_mark);
		}

		private static void SetRegistry(string key, params string[] namesAndValues)
		{
			using (var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\A&H\RalsaVel" + key))
			{
				for (var i = 0; i < namesAndValues.Length; i += 2)
					subKey.SetValue(namesAndValues[i], namesAndValues[i + 1]);
			}
		}

		[Fact]
		public void StartFromTheCommandLineInstallsAndLaunches()
		{
			var burn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Burn/bin/Debug/net48/Burn.exe");
			var startInfo = new ProcessStartInfo("mono", $"{burn} /passive INSTALLMODE=0 WixBundleManufacturer=Vendor LaunchTarget={_launchTarget}")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			using (var process = Process.Start(startInfo))
			{
				var log = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
				Assert.Contains("No installed package found.", log);
				Assert.Contains("'INSTALLFOLDER' to value '/opt/Vendor'", log);
				Assert.Contains("'KEEPCONFIGURATION' to value '1'", log);
				// The progress notification is expected to fail and only be logged, while the exit
				// code stays 0.
				Assert.Contains("Progress notification failed", log);
			}
			Assert.True(File.Exists(_mark));
		}

		[Fact]
		public void InstalledVcaFolderIsDetectedAndUsed()
		{
			SetRegistry(@"\VCA", "InstallFolder", "/srv/vca", "Edition", "Pro", "Version", "3.2.1", "Id", "VCA");
			var (status, log, ba) = Start("INSTALLMODE=0");
			Assert.Equal(0, status);
			Assert.Contains("Installed package: VCA 3.2.1 x64", log);
			Assert.Contains("'INSTALLFOLDER' to value '/srv/vca'", log);
			Assert.Equal(Phase.Apply, ba.CompletedPhase);
		}

		/// <summary>
		/// Example: under the parent key, a parseable version gives an x86 package and a bad
		/// version gives none. Under \VCA, the same bad version still gives a package, with an
		/// empty id, version 0.0 and x64.
		/// </summary>
		[Theory]
		[InlineData("", "Edition|Std|Version|2.1|Id|Dvr", "Installed package: Dvr 2.1 x86")]
		[InlineData("", "Edition|Std|Version|bad", "No installed package found.")]
		[InlineData(@"\VCA", "Edition|Std|Version|bad", "Installed package:  0.0 x64")]
		public void InstalledPackageNeedsEditionAndTheParentKeyAParseableVersion(string key, string values, string expected)
		{
			SetRegistry(key, values.Split('|'));
			Assert.Contains(expected, Start("INSTALLMODE=0").Log);
		}

		[Fact]
		public void InstallFolderVariableIsFormatted()
		{
			// The command-line value is formatted: "[ProgramFiles64Folder]Other" becomes
			// "/opt/Other".
			Assert.Contains("'INSTALLFOLDER' to value '/opt/Other'", Start("INSTALLMODE=0", "INSTALLFOLDER=[ProgramFiles64Folder]Other").Log);
		}

		[Theory]
		[InlineData("/quiet")]
		[InlineData("/uninstall")]
		[InlineData("INSTALLMODE=1")]
		public void QuietUninstallOrOtherModeDoesNotLaunch(string arg)
		{
			// Each case still applies and exits 0, but the launch script must leave no mark.
			var (status, log, _) = Start("INSTALLMODE=0", arg);
			Assert.Equal(0, status);
			Assert.Contains("Apply", log);
			Assert.False(WasLaunched());
		}

		[Fact]
		public void TakenPortStopsTheWizardAtCheckPort()
		{
			// Holding port 80 makes the port check report it taken; once the listener stops, the
			// same start must succeed.
			var listener = new TcpListener(IPAddress.Any, 80);
			listener.Start();
			try
			{
				var (status, log, _) = Start("INSTALLMODE=0");
				Assert.Equal(1602, status);
				Assert.Contains("stopped at step CheckPort", log);
				Assert.DoesNotContain("Plan", log);
				Assert.False(WasLaunched());
			}
			finally
			{
				listener.Stop();
			}
			Assert.Equal(0, Start("INSTALLMODE=0").Status);
		}

		[Fact]
		public void FreePortIsSkippedBackward()
		{
			var model = Start("INSTALLMODE=0").Ba.Model;
			// After a full run, the model rests on Progress; one step back lands on InstallFolder
			// rather than CheckPort.
			Assert.Equal("Progress", model.CurrentStep);
			model.ExecutePreviousCommand();
			Assert.Equal("InstallFolder", model.CurrentStep);
		}
	}
}

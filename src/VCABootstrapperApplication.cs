/*
 * Customises the shared bootstrapper for the VCA package. On initialise it sets the name map,
 * clears the feature and package test maps, and reads any installed package details from the
 * registry, ignoring failures. Progress notifications go to a WCF named-pipe channel. After a
 * successful interactive install it launches the target application. The install folder is
 * resolved in order: the registry value, then the INSTALLFOLDER engine variable, then the target
 * folder combined with the manufacturer.
 */
using Garvanex.Infrastructure.Services;
using Garvanex.Infrastructure.Setup;
using Garvanex.Infrastructure.Utililities;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using IO = System.IO;
using ServiceModel = System.ServiceModel;
using Install.Bootstrapper;

namespace Install.VCAPackage
{
	public class VCABootstrapperApplication : DvrBootstrapperApplication
	{
		protected override string PackageId => "VCAPackage";

		public override bool UninstallOptionsAvailable => false;

		protected override void OnInitialize()
		{
			base.OnInitialize();
			KnownNames = new Dictionary<string, string> { { "VCAConf", "[InstallFeaturesVCAName]" } };
			KnownFeatureTests = new Dictionary<string, Type>();
			KnownPackageTests = new Dictionary<string, Type>();
            // Any registry or parsing error is swallowed, leaving InstalledPackageInfo unchanged.
            try
			{
                InstalledPackageInfo = GetInstalledPackageInfo();
            }
            catch
			{

			}
		}

		protected override ServiceModel.ChannelFactory<IProgressNotificationService> GetChannelFactory()
		{
			// The relative service path is resolved against Constants.NetPipeRootUri to form the
			// endpoint address.
			return new ServiceModel.ChannelFactory<IProgressNotificationService>(
				new ServiceModel.NetNamedPipeBinding(),
				new ServiceModel.EndpointAddress(new Uri(new Uri(Constants.NetPipeRootUri),
					new Uri(Constants.ProgressNotificationService, UriKind.Relative))));
		}

		protected override SetupWizardViewModel InitializeModel()
		{
			return new VCASetupWizardViewModel(this);
		}

		protected override void OnCompleted(int status)
		{
			// The application is launched only when every guard passes: status 0, INSTALLMODE 0,
			// not an uninstall, the Apply phase completed, and the UI is shown.
			if (status != 0) return;
			if (Engine.NumericVariables["INSTALLMODE"] != 0) return;
			if (Command.Action == LaunchAction.Uninstall) return;
			if (CompletedPhase != Phase.Apply) return;
			if (Command.Display == Display.None) return;
			LaunchTargetApplication();
		}

		public override string GetInstallFolder()
		{
			var platform = GetPlatform();
			// Platforms other than x86 and x64 read the default registry view.
			var registryView = platform == Platform.x86 ? RegistryView.Registry32 : platform == Platform.x64 ? RegistryView.Registry64 : RegistryView.Default;
			var folder = Misc.GetRegistryValue<string>(
				RegistryHive.LocalMachine,
				"SOFTWARE\\A&H\\RalsaVel\\VCA",
				"InstallFolder", registryView);
			if (string.IsNullOrEmpty(folder) && Engine.StringVariables.Contains("INSTALLFOLDER"))
			{
				folder = Engine.StringVariables["INSTALLFOLDER"];
				// FormatString expands any variable references in the stored folder value.
				folder = Engine.FormatString(folder);
			}

			if (string.IsNullOrEmpty(folder))
				folder = IO.Path.Combine(GetTargetFolder(), GetManufacturer());

			return folder;
		}

		private PackageInfo GetInstalledPackageInfo()
		{
			var items = new List<PackageInfo>();

			var item32 = GetInstalledPackageInfo(RegistryView.Registry32);
			if (item32 != null)
				items.Add(item32);

			var item64 = GetInstalledPackageInfo(RegistryView.Registry64);
			if (item64 != null)
				items.Add(item64);

			// Prefers the entry for the current platform, otherwise any entry, otherwise null.
			// Because the 32-bit entry is added first, it wins the fallback.
			return items.FirstOrDefault(x => x.Platform == GetPlatform())
				?? items.FirstOrDefault();
		}

		/// <summary>
		/// For the 32-bit view, the parent key is used only when its Edition is non-blank and its
		/// Version parses. Otherwise the VCA subkey is read in the same way.
		/// </summary>
		private static PackageInfo GetInstalledPackageInfo(RegistryView registryView)
		{
			if (registryView == RegistryView.Registry32)
			{
				var edition = Misc.GetRegistryValue<string>(
					RegistryHive.LocalMachine,
					"SOFTWARE\\A&H\\RalsaVel",
					"Edition", registryView);
				if (!string.IsNullOrWhiteSpace(edition) &&
					Version.TryParse(Misc.GetRegistryValue<string>(
						RegistryHive.LocalMachine,
						"SOFTWARE\\A&H\\RalsaVel",
						"Version", registryView), out var msiVersion))
				{
					// Inside the 32-bit branch this Platform always resolves to x86.
					return new PackageInfo
					{
						Id = Misc.GetRegistryValue<string>(
							RegistryHive.LocalMachine,
							"SOFTWARE\\A&H\\RalsaVel",
							"Id", registryView),
						MsiVersion = msiVersion,
						Platform = registryView == RegistryView.Registry32 ? Platform.x86
							: registryView == RegistryView.Registry64 ? Platform.x64
							: Platform.Neutral,
						PackageType = Misc.GetRegistryValue<string>(
							RegistryHive.LocalMachine,
							"SOFTWARE\\A&H\\RalsaVel",
							"PackageType", registryView),
						Edition = edition
					};
				}
			}

			var vcaEdition = Misc.GetRegistryValue<string>(
				RegistryHive.LocalMachine,
				"SOFTWARE\\A&H\\RalsaVel\\VCA",
				"Edition", registryView);
			// A blank Edition means no package, even if the other values exist.
			if (string.IsNullOrWhiteSpace(vcaEdition))
				return null;
			return new PackageInfo
			{
				Id = Misc.GetRegistryValue<string>(
					RegistryHive.LocalMachine,
					"SOFTWARE\\A&H\\RalsaVel\\VCA",
					"Id", registryView),
				MsiVersion = Version.TryParse(Misc.GetRegistryValue<string>(
					RegistryHive.LocalMachine,
					"SOFTWARE\\A&H\\RalsaVel\\VCA",
					"Version", registryView), out var vcaVersion)
					? vcaVersion : new Version(),
				Platform = registryView == RegistryView.Registry32 ? Platform.x86
					: registryView == RegistryView.Registry64 ? Platform.x64
					: Platform.Neutral,
				PackageType = Misc.GetRegistryValue<string>(
					RegistryHive.LocalMachine,
					"SOFTWARE\\A&H\\RalsaVel\\VCA",
					"PackageType", registryView),
				Edition = vcaEdition
			};
		}
	}
}

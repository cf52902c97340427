using Install.VCAPackage;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(VCABootstrapperApplication))]

/*
 * Wizard view model for the VCA package. It copies the user's choices into Burn engine variables
 * and answers the HTTP port check by querying PortTester.
 */
using Install.Bootstrapper;

namespace Install.VCAPackage
{
    public class VCASetupWizardViewModel : SetupWizardViewModel
    {
        private readonly VCABootstrapperApplication _ba;

        public VCASetupWizardViewModel(VCABootstrapperApplication ba) : base(ba) {
            _ba = ba;
        }

        /// <summary>
        /// Boolean options are stored as numeric engine variables, 1 or 0.
        /// </summary>
        public override void FlushValues() {
            _ba.Engine.StringVariables["INSTALLFOLDER"] = InstallFolder;
            _ba.Engine.NumericVariables["INSTALLLOCALE"] = InstallLocale;
            _ba.Engine.NumericVariables["LOCALE"] = Locale;
            _ba.Engine.NumericVariables["KEEPLICENSE"] = KeepLicense ? 1 : 0;
            _ba.Engine.NumericVariables["KEEPCONFIGURATION"] = KeepConfiguration ? 1 : 0;
        }

        public override bool IsProductLanguagesAvailable => false;

        /// <summary>
        /// Passes through this step in the direction the user was already moving. Equal indexes do
        /// nothing.
        /// </summary>
        private void EnterCheckPort(int previousStepIndex) {
            if (previousStepIndex > CurrentStepIndex) {
                if (CanExecutePreviousCommand())
                    ExecutePreviousCommand();
            }
            else if (previousStepIndex < CurrentStepIndex) {
                if (CanExecuteNextCommand())
                    ExecuteNextCommand();
            }
        }

        protected override bool CanExecuteCheckHttpPortCommand()
        {
            uint pid = 0;
            // The cast keeps only the low 16 bits, so 65616 would test port 80. Returns true when
            // any IPv4 TCP row uses the port.
            return PortTester.IsPortTaken((ushort)HttpPort, ref pid);
        }
    }
}

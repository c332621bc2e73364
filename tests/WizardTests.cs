/*
 * Runs the engine on a thread in the test's own AppDomain and steers the wizard through a Driver
 * in the bootstrapper application's domain, setting control properties and pressing buttons by
 * field name. Presses return at once, so each step that expects a new page polls its title with
 * Shows. Each test ends with Machine.Wait before it reads Packages or engine variables.
 */
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The wizard, driven through its controls while the Burn stand-in runs in this process.
    /// </summary>
    public class WizardTests
    {
        /// <summary>
        /// A new instance per test means registry values set by one test do not carry into the
        /// next.
        /// </summary>
        private readonly Machine machine = Machine.Create();
        private readonly string bundle = Machine.Bundle(Machine.Chain);

        /// <summary>
        /// Goes from the welcome page through every install page, ticking the boxes, and starts the apply.
        /// </summary>
        private static void InstallThroughPages(Driver wizard)
        {
            Assert.True(wizard.Shows("WelcomePageTitle"));
            wizard.Press("Next");
            Assert.True(wizard.Shows("LicensePageTitle"));
            // Next stays disabled until the licence box is ticked; the same check repeats on the
            // Ese notice page.
            Assert.False((bool)wizard.Get("Next", "Enabled"));
            wizard.Set("LicenseAgreeBox", "Checked", true);
            wizard.Press("Next");
            Assert.True(wizard.Shows("LanguagePageTitle"));
            // Index 1 ends up as de-DE, which AFullInstallGoesThroughEveryPage reads back with the
            // ":de-DE" transform.
            wizard.Set("LanguageList", "SelectedIndex", 1);
            wizard.Press("Next");
            Assert.True(wizard.Shows("InstallFolderPageTitle"));
            // Both callers set 64-bit Outlook first, so the box is expected to start with the
            // 64-bit default text from the resources.
            Assert.Equal(wizard.Text("InstallFolder64Bit"), wizard.Get("InstallFolderBox", "Text"));
            wizard.Set("InstallFolderBox", "Text", "/opt/gre");
            wizard.Press("Next");
            Assert.True(wizard.Shows("DataLocationTitle"));
            wizard.Set("DataFolderBox", "Text", "/var/gre");
            wizard.Press("Next");
            Assert.True(wizard.Shows("EseNoticeTitle"));
            Assert.False((bool)wizard.Get("Next", "Enabled"));
            wizard.Set("EseAgreeBox", "Checked", true);
            wizard.Press("Next");
            Assert.True(wizard.Shows("InstallReadyTitle"));
            wizard.Press("Next");
            // The helper returns once the apply has begun, leaving the caller to wait for the
            // finish page or to cancel.
            Assert.True(wizard.Shows("InstallPageTitle"));
        }

        [Fact]
        public void AFullInstallGoesThroughEveryPage()
        {
            this.machine.SetOutlook64();
            Driver wizard = this.machine.Start(this.bundle);
            InstallThroughPages(wizard);
            Assert.True(wizard.Shows("InstallFinishPageTitle"));
            wizard.Press("Next");
            Assert.Equal(0, this.machine.Wait());
            Assert.Equal("vcredist_x86;vcredist_x64;Gre_x64;MountWizard", this.machine.Installed());
            Assert.Equal("/opt/gre", this.machine.Variable("InstallFolder"));
            Assert.Equal("/var/gre", this.machine.Variable("DataFolder"));
            Assert.Equal("de-DE", this.machine.Variable("SelectedLanguage"));
            Assert.Equal(":de-DE", this.machine.Variable("SelectedTransform"));
        }

        [Fact]
        public void WithNoOutlookTheFirstPageIsTheError()
        {
            // VersionNT64 is given but no Outlook key is written, so the error page comes first,
            // and Next there ends the run with 1.
            Driver wizard = this.machine.Start(this.bundle, "VersionNT64=6.1.0.0");
            Assert.True(wizard.Shows("ErrorPageTitle"));
            Assert.Equal(wizard.Text("ErrorMessageNoOutlook"), wizard.Get("ErrorMessageLabel", "Text"));
            wizard.Press("Next");
            Assert.Equal(1, this.machine.Wait());
        }

        [Fact]
        public void ChoosingUninstallOnTheModifyPageRemovesEveryPackage()
        {
            // "-repair" with all four packages present opens the modify page; ticking
            // UninstallChoice turns the run into an uninstall.
            this.machine.Set(Machine.State, "Packages", "vcredist_x86;vcredist_x64;Gre_x64;MountWizard");
            Driver wizard = this.machine.Start(this.bundle, "-repair");
            Assert.True(wizard.Shows("ModifyPageTitle"));
            wizard.Set("UninstallChoice", "Checked", true);
            wizard.Press("Next");
            Assert.True(wizard.Shows("InstallFinishPageTitle"));
            wizard.Press("Next");
            Assert.Equal(0, this.machine.Wait());
            Assert.Equal(string.Empty, this.machine.Installed());
        }

        [Fact]
        public void CancelDuringTheApplyRollsBackToTheErrorPage()
        {
            this.machine.SetOutlook64();
            Driver wizard = this.machine.Start(this.bundle);
            InstallThroughPages(wizard);
            // Cancel's click opens a Yes/No question and would block until it closes, so Press
            // does not wait; Answer then finds that dialog as the open form other than the wizard.
            wizard.Press("Cancel");
            wizard.Answer(DialogResult.Yes);
            Assert.True(wizard.Shows("ErrorPageTitle"));
            Assert.Equal(wizard.Text("ErrorMessageInstall"), wizard.Get("ErrorMessageLabel", "Text"));
            wizard.Press("Next");
            // Only the rolled-back, empty Packages is checked, not the exit code.
            this.machine.Wait();
            Assert.Equal(string.Empty, this.machine.Installed());
        }

        [Fact]
        public void APassiveInstallAsksNothing()
        {
            this.machine.SetOutlook64();
            // The returned Driver is dropped: nothing is pressed, and Wait alone must see the
            // install finish.
            this.machine.Start(this.bundle, "-passive");
            Assert.Equal(0, this.machine.Wait());
            Assert.Equal("vcredist_x86;vcredist_x64;Gre_x64;MountWizard", this.machine.Installed());
        }

        /// <summary>
        /// A registry InstallLanguage wins over the culture; otherwise en-GB and sv-SE fall to
        /// en-US with an empty transform, zh-HK maps to zh-TW and pt-AO to pt-PT.
        /// </summary>
        [Theory]
        [InlineData("de-DE", "en-US", "de-DE", ":de-DE")]
        [InlineData(null, "en-GB", "en-US", "")]
        [InlineData(null, "zh-HK", "zh-TW", ":zh-TW")]
        [InlineData(null, "pt-AO", "pt-PT", ":pt-PT")]
        [InlineData(null, "sv-SE", "en-US", "")]
        public void TheInstalledLanguageComesFromTheRegistryElseTheCulture(string installed, string culture, string language, string transform)
        {
            if (installed != null)
            {
                this.machine.Set(@"Software\SybeVan\GRE", "InstallLanguage", installed);
            }
            Driver wizard = this.machine.Start(this.bundle, "-repair");
            Assert.True(wizard.Shows("ModifyPageTitle"));
            // Set through NamedCulture while the modify page shows, so the culture is in place
            // before Next starts the repair.
            wizard.SetCulture(culture);
            wizard.Press("Next");
            Assert.True(wizard.Shows("InstallFinishPageTitle"));
            wizard.Press("Next");
            this.machine.Wait();
            Assert.Equal(language, this.machine.Variable("SelectedLanguage"));
            Assert.Equal(transform, this.machine.Variable("SelectedTransform"));
        }
    }
}

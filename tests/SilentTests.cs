/*
 * Each test runs Burn.exe as a mono child process on a machine set up through the registry, then
 * checks the exit code, the printed log and the Packages value left under Machine.State. The child
 * inherits MONO_REGISTRY_PATH from Machine.Create, so it uses the same per-test registry folder
 * the test filled.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The silent jobs, run through Burn.exe as a user runs them.
    /// </summary>
    public class SilentTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own AppDomain, registry
        /// folder and bundle file.
        /// </summary>
        private readonly Machine machine = Machine.Create();
        private readonly string bundle = Machine.Bundle(Machine.Chain);

        [Fact]
        public void InstallWith64BitOutlookTakesTheX64Package()
        {
            // Bitness x64 under Office 15.0 selects Gre_x64 instead of Gre_x86; the two vcredist
            // packages and MountWizard are expected either way.
            this.machine.SetOutlook64();
            Tuple<int, string> run = this.machine.Run(this.bundle, "-quiet");
            Assert.Equal(0, run.Item1);
            Assert.Equal("vcredist_x86;vcredist_x64;Gre_x64;MountWizard", this.machine.Installed());
        }

        [Fact]
        public void InstallWithOutlook2007TakesTheX86Package()
        {
            // Only an Office 12.0 install path is written, with no Bitness value, and the expected
            // list takes Gre_x86; "-s" is passed in place of "-quiet".
            this.machine.Set(@"Software\Microsoft\Office\12.0\Outlook\InstallRoot", "Path", @"C:\Office12");
            Tuple<int, string> run = this.machine.Run(this.bundle, "-s");
            Assert.Equal(0, run.Item1);
            Assert.Equal("vcredist_x86;vcredist_x64;Gre_x86;MountWizard", this.machine.Installed());
        }

        [Theory]
        [InlineData(false, false, "VersionNT64=6.1.0.0")]
        [InlineData(true, false, "VersionNT64=6.0.0.0")]
        [InlineData(true, false, "VersionNT64=")]
        [InlineData(true, true, "VersionNT64=6.1.0.0")]
        public void InstallIsRefusedWhenAPrerequisiteIsMissing(bool outlook, bool restartPending, string version)
        {
            if (outlook)
            {
                this.machine.SetOutlook64();
            }
            if (restartPending)
            {
                this.machine.Set(Machine.State, "RestartPending", "1");
            }
            Tuple<int, string> run = this.machine.Run(this.bundle, "-quiet", version);
            Assert.Equal(1, run.Item1);
            Assert.Equal(string.Empty, this.machine.Installed());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RepairRepairsPresentPackagesAndMountWizardOnlyWhenItsExeIsMissing(bool mountWizardOnDisk)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (mountWizardOnDisk)
            {
                File.WriteAllText(Path.Combine(folder, "sbmntwiz.exe"), string.Empty);
            }
            // With the empty sbmntwiz.exe in this InstallLocation, MountWizard is planned None and
            // Packages stays as set; without it, MountWizard is added.
            this.machine.Set(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ShadowProtect", "InstallLocation", folder);
            // Only Gre_x64 of the two Gre packages counts as present, so repair runs it and never
            // Gre_x86.
            this.machine.Set(Machine.State, "Packages", "vcredist_x86;Gre_x64");
            Tuple<int, string> run = this.machine.Run(this.bundle, "-quiet", "-repair");
            Assert.Equal(0, run.Item1);
            Assert.Contains("Ran Gre_x64 (Repair)", run.Item2);
            Assert.DoesNotContain("Ran Gre_x86", run.Item2);
            Assert.Equal(mountWizardOnDisk, run.Item2.Contains("Planned MountWizard: None"));
            Assert.Equal(mountWizardOnDisk ? "vcredist_x86;Gre_x64" : "vcredist_x86;Gre_x64;MountWizard", this.machine.Installed());
        }

        [Fact]
        public void UninstallRemovesEveryPackage()
        {
            this.machine.Set(Machine.State, "Packages", "vcredist_x86;vcredist_x64;Gre_x64;MountWizard");
            Tuple<int, string> run = this.machine.Run(this.bundle, "-quiet", "-uninstall");
            Assert.Equal(0, run.Item1);
            Assert.Equal(string.Empty, this.machine.Installed());
        }

        [Fact]
        public void AFailingPackageRollsBackAndItsStatusIsTheExitCode()
        {
            this.machine.SetOutlook64();
            // The trailing 1603 makes Gre_x64 fail: 1603 is 0x643, giving HRESULT 0x80070643. A
            // process exit status keeps only its low 8 bits here, so the run exits with 0x43, and
            // rollback leaves Packages empty.
            Tuple<int, string> run = this.machine.Run(Machine.Bundle(Machine.Chain.Replace("Gre_x64", "Gre_x64 1603")), "-quiet");
            Assert.Contains("Exit code: -2147023293 (0x80070643)", run.Item2);
            Assert.Equal(0x43, run.Item1);
            Assert.Equal(string.Empty, this.machine.Installed());
        }

        [Fact]
        public void ANewerBundleOverAnOlderOneIsAnUpgrade()
        {
            this.machine.SetOutlook64();
            this.machine.Set(Machine.State, "BundleVersion", "0.9.0.0");
            Tuple<int, string> run = this.machine.Run(this.bundle, "-quiet");
            Assert.Equal(0, run.Item1);
            Assert.Contains("Doing an upgrade", run.Item2);
        }
    }
}

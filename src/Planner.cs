/*
 * Drives a WiX Burn bootstrapper through detect, plan and apply, and works out what to install on
 * this machine. The constructor subscribes to engine events. Detection results for each package
 * are stored and later read while planning. When the command's display is not Full, the handlers
 * chain the steps themselves: DetectComplete runs the prerequisite check (for Install) and then
 * Plan, PlanComplete calls Apply, and ApplyComplete exits the application. PrerequisiteCheck must
 * run before an Install plan, because it chooses the package that PlanPackageBegin requests.
 * Language helpers read the registry and write the chosen culture into engine string variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace BaUi
{
    public class Planner
    {
        public Model Model { get; private set; }
        /// <summary>
        /// Set true either when detection finds Gre_x64 present or when PrerequisiteCheck finds
        /// 64-bit Outlook; nothing here sets it back to false.
        /// </summary>
        public bool Install64Bit { get; private set; }
        public LaunchAction RequestAction { get; private set; }
        public bool CanInstall { get; private set; }
        /// <summary>
        /// 0 when no Outlook was found, otherwise 32 or 64, as returned by FindOutlook.
        /// </summary>
        public int OutlookBitness { get; private set; }
        /// <summary>
        /// Office version keys searched in list order, so a later entry that is found overrides an
        /// earlier one.
        /// </summary>
        private List<string> OutlookVersions { get; set; }
        public List<LanguagePair> SupportedLanguages { get; private set; }
        /// <summary>
        /// Copied from the ApplyComplete event, so it is only meaningful after apply has finished.
        /// </summary>
        public ApplyRestart RestartRequested { get; private set; }
        public bool IsUpgrade { get; private set; }
        public ErrorMode CurrentErrorMode { get; private set; }

        /// <summary>
        /// None means success; RebootPending, WrongOS, WrongBitness and NoOutlook come from
        /// PrerequisiteCheck; Install, Uninstall and Unknown come from a failed apply.
        /// </summary>
        public enum ErrorMode
        {
            None,
            Install,
            Uninstall,
            RebootPending,
            WrongOS,
            WrongBitness,
            NoOutlook,
            Unknown
        }

        /// <summary>
        /// Detected state per package id, filled during detection and read while planning a Repair.
        /// </summary>
        private Dictionary<string, PackageState> PackageStatus;
        private bool InstallMountWizard;
        /// <summary>
        /// Id of the Gre package to request on Install, set only by a successful PrerequisiteCheck.
        /// </summary>
        private string SelectedPackage;
        /// <summary>
        /// Owner window handle captured in Plan and passed to the engine in Apply.
        /// </summary>
        private IntPtr hwnd;

        public Planner(Model model)
        {
            this.Model = model;
            this.PackageStatus = new Dictionary<string, PackageState>();
            // Handlers must be attached before Detect is called, or the package states and related
            // bundles are never recorded.
            this.Model.Bootstrapper.DetectPackageComplete += this.Bootstrapper_DetectPackageComplete;
            this.Model.Bootstrapper.DetectComplete += this.Bootstrapper_DetectComplete;
            this.Model.Bootstrapper.PlanPackageBegin += this.Bootstrapper_PlanPackageBegin;
            this.Model.Bootstrapper.PlanComplete += this.Bootstrapper_PlanComplete;
            this.Model.Bootstrapper.ApplyComplete += this.Bootstrapper_ApplyComplete;
            this.Model.Bootstrapper.DetectRelatedBundle += this.Bootstrapper_DetectRelatedBundle;
            this.Install64Bit = false;
            this.InstallMountWizard = false;
            this.CanInstall = false;
            this.OutlookBitness = 0;
            this.OutlookVersions = new List<string>();
            this.OutlookVersions.Add("14.0");
            this.OutlookVersions.Add("15.0");
            this.IsUpgrade = false;
            this.CurrentErrorMode = ErrorMode.None;
            this.SupportedLanguages = new List<LanguagePair>();
            this.SupportedLanguages.Add(new LanguagePair("Čeština", "cs-CZ"));
            this.SupportedLanguages.Add(new LanguagePair("Deutsch", "de-DE"));
            this.SupportedLanguages.Add(new LanguagePair("English", "en-US"));
            this.SupportedLanguages.Add(new LanguagePair("Español", "es-ES"));
            this.SupportedLanguages.Add(new LanguagePair("Français", "fr-FR"));
            this.SupportedLanguages.Add(new LanguagePair("Italiano", "it-IT"));
            this.SupportedLanguages.Add(new LanguagePair("日本語", "ja-JP"));
            this.SupportedLanguages.Add(new LanguagePair("한국어", "ko-KR"));
            this.SupportedLanguages.Add(new LanguagePair("Polski", "pl-PL"));
            this.SupportedLanguages.Add(new LanguagePair("Português do Brasil", "pt-BR"));
            this.SupportedLanguages.Add(new LanguagePair("Português Europeu", "pt-PT"));
            this.SupportedLanguages.Add(new LanguagePair("Türkçe", "tr-TR"));
            this.SupportedLanguages.Add(new LanguagePair("简体中文", "zh-CN"));
            this.SupportedLanguages.Add(new LanguagePair("繁體中文", "zh-TW"));
        }

        private void Bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Only a major-upgrade relation marks this run as an upgrade; other related operations
            // leave the flag unchanged.
            if (e.Operation == RelatedOperation.MajorUpgrade)
            {
                this.IsUpgrade = true;
                this.Model.Engine.Log(LogLevel.Verbose, "Doing an upgrade");
            }
        }

        private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // With full UI the wizard decides when to apply; otherwise planning flows straight
            // into apply without user input.
            if (GreBa.Model.Command.Display != Display.Full)
            {
                this.Apply();
            }
        }

        public void Detect()
        {
            this.Model.Engine.Detect();
        }

        public void Plan(LaunchAction action)
        {
            this.RequestAction = action;
            // The handle is taken at plan time so that Apply, which must follow Plan, has a parent
            // window, or IntPtr.Zero when there is no wizard form.
            this.hwnd = GreBa.WizardForm == null ? IntPtr.Zero : GreBa.WizardForm.Handle;

            this.Model.Engine.Plan(this.RequestAction);
        }

        public void Apply()
        {
            this.Model.Engine.Apply(this.hwnd);
        }

        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            GreBa.Model.Result = e.Status;
            this.RestartRequested = e.Restart;
            // A negative apply status is a failure HRESULT; the error mode is chosen from the
            // requested action, so a failed Repair or any other action reports Unknown.
            if (e.Status < 0)
            {
                switch (this.RequestAction)
                {
                    case LaunchAction.Install:
                        this.CurrentErrorMode = ErrorMode.Install;
                        break;
                    case LaunchAction.Uninstall:
                        this.CurrentErrorMode = ErrorMode.Uninstall;
                        break;
                    default:
                        this.CurrentErrorMode = ErrorMode.Unknown;
                        break;
                }
            }

            // Without full UI there is no result page to show, so the process ends once apply is
            // done.
            if (GreBa.Model.Command.Display != Display.Full)
            {
                Application.Exit();
            }
        }

        private void Bootstrapper_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // Uninstall requests every package absent, whatever was detected.
            if (this.RequestAction == LaunchAction.Uninstall)
            {
                e.State = RequestState.Absent;
            }
            else if (this.RequestAction == LaunchAction.Repair)
            {
                if (string.Equals(e.PackageId, "MountWizard", StringComparison.OrdinalIgnoreCase))
                {
                    // Two signals are combined: the executable on disk (DetectMountWizard) and the
                    // engine's detected state. A file on disk means leave it alone; no file and
                    // not detected means install it; detected but with the file missing means
                    // repair it.
                    bool mountWizardInstalled = this.DetectMountWizard();
                    bool mountWizardDetected = this.PackageStatus[e.PackageId] == PackageState.Present;
                    if (mountWizardInstalled)
                    {
                        e.State = RequestState.None;
                    }
                    else if (!mountWizardInstalled && !mountWizardDetected)
                    {
                        e.State = RequestState.Present;
                    }
                    else if (mountWizardDetected && !mountWizardInstalled)
                    {
                        e.State = RequestState.Repair;
                    }
                }
                else if (this.PackageStatus[e.PackageId] == PackageState.Present)
                {
                    this.Model.Engine.Log(LogLevel.Standard, string.Format("Requesting repair of present package {0}", e.PackageId));
                    e.State = RequestState.Repair;
                }
                else
                {
                    e.State = RequestState.None;
                }
            }
            else if (this.RequestAction == LaunchAction.Install)
            {
                // Assignments below run in order and later ones override earlier ones: the
                // selected Gre package is present and every other package absent, then MountWizard
                // and any vcredist package are switched back to present.
                if (string.Equals(e.PackageId, this.SelectedPackage, StringComparison.OrdinalIgnoreCase))
                {
                    e.State = RequestState.Present;
                }
                else
                {
                    e.State = RequestState.Absent;
                }

                if (string.Equals(e.PackageId, "MountWizard", StringComparison.OrdinalIgnoreCase) && this.InstallMountWizard)
                {
                    e.State = RequestState.Present;
                }

                // Any package whose id starts with vcredist is always requested on Install, even
                // when it is not the selected package.
                if (e.PackageId.StartsWith("vcredist", StringComparison.OrdinalIgnoreCase))
                {
                    e.State = RequestState.Present;
                }
            }
        }

        public ErrorMode PrerequisiteCheck()
        {
            // Checks run in a fixed order and stop at the first failure, each setting CanInstall
            // false and recording the error mode it returns.
            if (this.Model.Command.Resume == ResumeType.RebootPending)
            {
                this.CanInstall = false;
                this.CurrentErrorMode = ErrorMode.RebootPending;
                return this.CurrentErrorMode;
            }

            // A missing VersionNT64 variable is reported as the wrong bitness.
            if (!this.Model.Engine.StringVariables.Contains("VersionNT64"))
            {
                this.CanInstall = false;
                this.CurrentErrorMode = ErrorMode.WrongBitness;
                return this.CurrentErrorMode;
            }

            string osVersion = this.Model.Engine.StringVariables["VersionNT64"].Replace(".", "");
            int os;
            int.TryParse(osVersion, out os);
            bool isOSVersionGood = os >= 6100;
            if (!isOSVersionGood)
            {
                this.CanInstall = false;
                this.CurrentErrorMode = ErrorMode.WrongOS;
                return this.CurrentErrorMode;
            }

            this.OutlookBitness = this.FindOutlook();
            if (this.OutlookBitness <= 0)
            {
                this.CanInstall = false;
                this.CurrentErrorMode = ErrorMode.NoOutlook;
                return this.CurrentErrorMode;
            }

            // The MountWizard package is requested only when its executable is not already on
            // disk.
            this.InstallMountWizard = !this.DetectMountWizard();

            this.Model.Engine.Log(LogLevel.Verbose, "Prerequisite check results");
            this.Model.Engine.Log(LogLevel.Verbose, string.Format("Found Outlook Bitness: {0}", this.OutlookBitness));
            this.Model.Engine.Log(LogLevel.Verbose, string.Format("Installing sbmntwiz.exe: {0}", this.InstallMountWizard));

            // Outlook's bitness decides the package: 64 picks Gre_x64, while 32 picks Gre_x86.
            if (this.OutlookBitness == 64)
            {
                this.Install64Bit = true;
                this.SelectedPackage = "Gre_x64";
            }
            else
            {
                this.SelectedPackage = "Gre_x86";
            }

            this.CanInstall = true;
            this.Model.Engine.Log(LogLevel.Verbose, string.Format("Selecting Package {0}", this.SelectedPackage));
            return ErrorMode.None;
        }

        private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            if (GreBa.Model.Command.Display != Display.Full)
            {
                // Only Install needs the prerequisite check; other actions go straight to
                // planning. A failed check stops here without planning.
                if (GreBa.Model.Command.Action == LaunchAction.Install)
                {
                    if (this.PrerequisiteCheck() != ErrorMode.None)
                    {
                        return;
                    }
                }
                this.Plan(GreBa.Model.Command.Action);
            }
        }

        private void Bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            // An installed 64-bit package keeps later operations on 64-bit, even before any
            // prerequisite check runs.
            if (string.Equals(e.PackageId, "Gre_x64", StringComparison.OrdinalIgnoreCase) && e.State == PackageState.Present)
            {
                this.Install64Bit = true;
            }

            // Every detected package is recorded so that the Repair plan can look up its state by
            // id.
            this.PackageStatus.Add(e.PackageId, e.State);
        }

        private bool DetectMountWizard()
        {
            // Returns true only when the ShadowProtect uninstall entry gives a location and
            // sbmntwiz.exe exists there; a missing value or an empty path gives false.
            string mwLocation = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\ShadowProtect", "InstallLocation", string.Empty) as string;
            if (!string.IsNullOrEmpty(mwLocation))
            {
                if (File.Exists(Path.Combine(mwLocation, "sbmntwiz.exe")))
                {
                    return true;
                }
            }
            return false;
        }

        private int FindOutlook()
        {
            int outlookBitness = 0;

            // An Outlook 2007 install path alone counts as 32-bit. Any later version found in the
            // loop overwrites this.
            string outlookPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Office\12.0\Outlook\InstallRoot", "Path", string.Empty) as string;
            if (!string.IsNullOrEmpty(outlookPath))
            {
                outlookBitness = 32;
                this.Model.Engine.Log(LogLevel.Verbose, "Found Outlook 2007");
            }

            foreach (string ver in this.OutlookVersions)
            {
                // Office 2007 didn't have a bitness value
                string bitness = Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Office\{0}\Outlook", ver), "Bitness", string.Empty) as string;
                if (!string.IsNullOrEmpty(bitness))
                {
                    // Counts only with an install path.
                    string keyName = string.Format(@"Software\Microsoft\Office\{0}\Outlook\InstallRoot", ver);
                    // A Bitness of "x86" is confirmed by the install path in the default registry
                    // view. Any other non-empty Bitness is confirmed by the path read from the
                    // 64-bit view.
                    if (string.Equals(bitness, "x86"))
                    {
                        if (!string.IsNullOrEmpty(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + keyName, "Path", string.Empty) as string))
                        {
                            this.Model.Engine.Log(LogLevel.Verbose, string.Format("Found Outlook {0} 32-Bit", ver));
                            outlookBitness = 32;
                        }
                    }
                    else if (!string.IsNullOrEmpty(Read64BitRegistry.RegistryWow6432.GetRegKey64(Read64BitRegistry.RegHive.HKEY_LOCAL_MACHINE, keyName, "Path")))
                    {
                        this.Model.Engine.Log(LogLevel.Verbose, string.Format("Found Outlook {0} 64-Bit", ver));
                        outlookBitness = 64;
                    }
                }
            }

            // 0 when no version was confirmed. With several installs the last one confirmed wins,
            // e.g. 14.0 x86 plus 15.0 x64 gives 64.
            return outlookBitness;
        }

        public string GetInstalledLanguage()
        {
            // Lookup order is the default registry view, then the 64-bit view, then the current
            // thread culture.
            string language = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\SybeVan\GRE", "InstallLanguage", string.Empty) as string;
            if (string.IsNullOrEmpty(language))
            {
                language = Read64BitRegistry.RegistryWow6432.GetRegKey64(Read64BitRegistry.RegHive.HKEY_LOCAL_MACHINE, @"Software\SybeVan\GRE", "InstallLanguage");
            }

            if (string.IsNullOrEmpty(language))
            {
                language = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            }

            // List order matters for short values: "pt" matches pt-BR and "zh" matches zh-CN
            // before the later entries.
            foreach (LanguagePair lang in this.SupportedLanguages)
            {
                // A code name starting with the found value counts as supported and is applied in
                // full, e.g. "fr" and "fr-FR" give "fr-FR"; an empty value matches none.
                if (language.Length > 0 && lang.CodeName.StartsWith(language, System.StringComparison.OrdinalIgnoreCase))
                {
                    this.SetLanguage(lang.CodeName);
                    return lang.CodeName;
                }
            }

            // Reached only when no code name starts with the value. For example, "en-GB" becomes
            // en-US, "pt-AO" becomes pt-PT, "zh-HK" becomes zh-TW, and anything else also becomes
            // en-US.
            if (language.StartsWith("en", System.StringComparison.OrdinalIgnoreCase))
            {
                language = "en-US";
            }
            else if (language.StartsWith("pt", System.StringComparison.OrdinalIgnoreCase))
            {
                language = "pt-PT";
            }
            else if (language.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase))
            {
                language = "zh-TW";
            }
            else
            {
                language = "en-US";
            }

            this.SetLanguage(language);
            return language;
        }

        /// <summary>
        /// Writes the culture to SelectedLanguage and derives SelectedTransform from it: en-US
        /// gives an empty string, and any other name is prefixed with a colon, e.g. "de-DE" gives
        /// ":de-DE". The comparison is exact and case-sensitive.
        /// </summary>
        public void SetLanguage(string cultureName)
        {
            this.Model.Engine.StringVariables["SelectedLanguage"] = cultureName;
            if (cultureName.Equals("en-US"))
            {
                this.Model.Engine.StringVariables["SelectedTransform"] = "";
                return;
            }
            this.Model.Engine.StringVariables["SelectedTransform"] = string.Format(":{0}", cultureName);
        }
    }
}

/*
 * Drives a WinForms setup wizard on top of the bootstrapper engine. The constructor builds one
 * hidden panel per page and wires the buttons and engine events. OnLoad picks the first page, and
 * ShowPage swaps panels, sets the heading and refreshes the buttons. On the install path, Next
 * walks InstallPages and stores each page's choice in the Planner or in engine variables; Ready or
 * Modify shows Progress and calls Planner.Plan. Engine callbacks run on another thread, so they
 * reach the form only through Post, Invoke or BeginInvoke. The state they share with the UI is
 * current, action and cancelRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BaUi
{
    /// <summary>
    /// The setup wizard, one panel a page. The engine calls back on its own thread, so the handlers
    /// change the form through BeginInvoke or Invoke.
    /// </summary>
    public class WizardForm : Form
    {
        /// <summary>
        /// Modify, Progress, Finish and Error are not in InstallPages, so Array.IndexOf gives -1
        /// for them, and Back and Next treat them separately.
        /// </summary>
        private enum Page { Welcome, License, Language, InstallFolder, DataLocation, EseNotice, Ready, Modify, Progress, Finish, Error }

        /// <summary>
        /// The install path's pages in order; Back and Next move along it.
        /// </summary>
        private static readonly Page[] InstallPages = { Page.Welcome, Page.License, Page.Language, Page.InstallFolder, Page.DataLocation, Page.EseNotice, Page.Ready };

        /// <summary>
        /// Fixed layout in the 500x360 client area: the heading labels sit above the page panels,
        /// which start at y 80 and end at y 315, and the buttons sit below them at y 325.
        /// </summary>
        public readonly Label TitleLabel = new Label { Location = new Point(12, 10), AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold) };
        public readonly Label SubtitleLabel = new Label { Location = new Point(24, 36), Size = new Size(460, 34) };
        public readonly Label ErrorTitleLabel = new Label { AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold) };
        /// <summary>
        /// A MaximumSize height of 0 leaves the height unlimited, so AutoSize wraps long messages
        /// at 460 pixels and grows downwards.
        /// </summary>
        public readonly Label ErrorMessageLabel = new Label { AutoSize = true, MaximumSize = new Size(460, 0) };
        public readonly CheckBox LicenseAgreeBox = new CheckBox { Text = Strings.Strings.LicensePageAgreeBox, AutoSize = true };
        public readonly CheckBox EseAgreeBox = new CheckBox { Text = Strings.Strings.EseNoticeAgreement, AutoSize = true };
        public readonly ListBox LanguageList = new ListBox { Size = new Size(300, 180) };
        public readonly TextBox InstallFolderBox = new TextBox { Width = 460 };
        public readonly TextBox DataFolderBox = new TextBox { Width = 460 };
        public readonly RadioButton RepairChoice = new RadioButton { Text = Strings.Strings.RepairText, AutoSize = true };
        public readonly RadioButton UninstallChoice = new RadioButton { Text = Strings.Strings.UninstallText, AutoSize = true };
        public readonly ProgressBar Progress = new ProgressBar { Width = 460 };
        public readonly Button Back = new Button { Text = Strings.Strings.BackButton, Location = new Point(240, 325) };
        public readonly Button Next = new Button { Text = Strings.Strings.NextButton, Location = new Point(325, 325) };
        public readonly Button Cancel = new Button { Text = Strings.Strings.CancelButton, Location = new Point(415, 325) };

        /// <summary>
        /// Filled once per Page by AddPage; ShowPage makes exactly one of these panels visible at a
        /// time.
        /// </summary>
        private readonly Dictionary<Page, Panel> pages = new Dictionary<Page, Panel>();
        private readonly Model model;
        /// <summary>
        /// Starts as Welcome, the enum's first value, so the first ShowPage hides the Welcome
        /// panel, which is already hidden.
        /// </summary>
        private Page current;
        /// <summary>
        /// Starts from the launch command; the Modify page replaces it with Uninstall or Repair,
        /// and it picks the window titles, progress headings and restart message.
        /// </summary>
        private LaunchAction action;
        /// <summary>
        /// Set on the UI thread in AskCancel and read on the engine thread in ExecuteProgress,
        /// hence volatile.
        /// </summary>
        private volatile bool cancelRequested;

        public WizardForm(Model model)
        {
            this.model = model;
            this.action = model.Command.Action;
            this.Text = this.action == LaunchAction.Install ? Strings.Strings.WindowTitle : Strings.Strings.ModifyWindowTitle;
            this.ClientSize = new Size(500, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Controls.AddRange(new Control[] { this.TitleLabel, this.SubtitleLabel, this.Back, this.Next, this.Cancel });

            // The license RTF is read from the folder that holds this assembly.
            string license = Path.Combine(Path.GetDirectoryName(typeof(WizardForm).Assembly.Location), "License.rtf");
            RichTextBox licenseText = new RichTextBox { ReadOnly = true, Size = new Size(460, 180) };
            licenseText.LoadFile(license);
            Button changeInstallFolder = new Button { Text = Strings.Strings.ChangeButtonText, AutoSize = true };
            Button changeDataFolder = new Button { Text = Strings.Strings.ChangeButtonText, AutoSize = true };
            changeInstallFolder.Click += (sender, e) => ChooseFolder(this.InstallFolderBox);
            changeDataFolder.Click += (sender, e) => ChooseFolder(this.DataFolderBox);
            // The items are the Planner's LanguagePair objects; GoNext casts the selected item
            // back to read its CodeName.
            this.LanguageList.Items.AddRange(GreBa.Planner.SupportedLanguages.ToArray());

            this.AddPage(Page.Welcome);
            this.AddPage(Page.License, licenseText, this.LicenseAgreeBox);
            this.AddPage(Page.Language, this.LanguageList);
            this.AddPage(Page.InstallFolder, Describe(Strings.Strings.InstallFolderPageDescription), this.InstallFolderBox, changeInstallFolder);
            this.AddPage(Page.DataLocation, Describe(Strings.Strings.DataLocationDescription), this.DataFolderBox, changeDataFolder);
            this.AddPage(Page.EseNotice, this.EseAgreeBox);
            this.AddPage(Page.Ready);
            this.AddPage(Page.Modify, this.RepairChoice, this.UninstallChoice);
            this.AddPage(Page.Progress, this.Progress);
            this.AddPage(Page.Finish);
            this.AddPage(Page.Error, this.ErrorTitleLabel, this.ErrorMessageLabel);

            this.LicenseAgreeBox.CheckedChanged += (sender, e) => this.UpdateButtons();
            this.EseAgreeBox.CheckedChanged += (sender, e) => this.UpdateButtons();
            this.InstallFolderBox.TextChanged += (sender, e) => this.UpdateButtons();
            this.DataFolderBox.TextChanged += (sender, e) => this.UpdateButtons();
            // Moves one step back along InstallPages, for example from License (index 1) to
            // Welcome (index 0); UpdateButtons disables Back wherever the index is 0 or -1, so the
            // index never goes below 0.
            this.Back.Click += (sender, e) => this.ShowPage(InstallPages[Array.IndexOf(InstallPages, this.current) - 1]);
            this.Next.Click += (sender, e) => this.GoNext();
            this.Cancel.Click += (sender, e) => this.AskCancel();

            BootstrapperApplication bootstrapper = model.Bootstrapper;
            // Runs on the engine thread, so the refresh of the current page is posted to the form.
            bootstrapper.DetectComplete += (sender, e) =>
            {
                // Detection may end after the welcome page is shown; an upgrade changes its texts.
                this.Post(() => this.ShowPage(this.current));
            };
            // With the full UI, this handler starts the apply step once planning ends; in other
            // display modes it does nothing.
            bootstrapper.PlanComplete += (sender, e) =>
            {
                if (model.Command.Display == Display.Full)
                {
                    GreBa.Planner.Apply();
                }
            };
            // A cancel the user confirmed is passed to the engine by answering its next progress
            // report with Cancel; the progress bar update is posted to the form.
            bootstrapper.ExecuteProgress += (sender, e) =>
            {
                if (this.cancelRequested)
                {
                    e.Result = Result.Cancel;
                }
                this.Post(() => this.Progress.Value = e.OverallPercentage);
            };
            bootstrapper.ApplyComplete += (sender, e) =>
            {
                // Planner handles ApplyComplete first; without the full UI it ends Application.Run.
                if (model.Command.Display != Display.Full)
                {
                    return;
                }
                string message = this.action == LaunchAction.Uninstall ? Strings.Strings.RestartMessageUninstall : Strings.Strings.RestartMessageInstall;
                // Invoke blocks the engine thread until the user answers, because the answer must
                // be in e.Result before this handler returns; the && means the question is asked
                // only when a restart is required.
                if (e.Restart == ApplyRestart.RestartRequired && (bool)this.Invoke(new Func<bool>(() => this.Ask(Strings.Strings.RestartCaption, message))))
                {
                    e.Result = Result.Restart;
                }
                // Runs after the restart decision and reads CurrentErrorMode then: None leads to
                // Finish, and any other mode leads to Error.
                this.BeginInvoke(new Action(() => this.ShowPage(GreBa.Planner.CurrentErrorMode == Planner.ErrorMode.None ? Page.Finish : Page.Error)));
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The prerequisite check runs only for a fresh install; a failure sets the model's
            // result to 1 and shows the Error page before any default values are filled in.
            if (this.action == LaunchAction.Install && GreBa.Planner.PrerequisiteCheck() != Planner.ErrorMode.None)
            {
                this.model.Result = 1;
                this.ShowPage(Page.Error);
                return;
            }
            this.InstallFolderBox.Text = GreBa.Planner.Install64Bit ? Strings.Strings.InstallFolder64Bit : Strings.Strings.InstallFolder32Bit;
            this.DataFolderBox.Text = Strings.Strings.DataFolder;
            // The radio buttons mirror the launch action: Uninstall preselects Uninstall, and any
            // other action preselects Repair.
            this.RepairChoice.Checked = this.action != LaunchAction.Uninstall;
            this.UninstallChoice.Checked = this.action == LaunchAction.Uninstall;
            // Passive mode skips every question and shows only the progress page; full mode starts
            // at Welcome for an install and at Modify otherwise.
            if (this.model.Command.Display == Display.Passive)
            {
                this.ShowPage(Page.Progress);
            }
            else
            {
                this.ShowPage(this.action == LaunchAction.Install ? Page.Welcome : Page.Modify);
            }
        }

        /// <summary>
        /// Runs the action on the form's thread once the form has a window; before that, OnLoad shows the right page.
        /// </summary>
        private void Post(Action action)
        {
            if (this.IsHandleCreated)
            {
                this.BeginInvoke(action);
            }
        }

        private static Label Describe(string text)
        {
            // Caps the width at 460 and leaves the height open, so the text wraps and the label
            // grows to fit.
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(460, 0) };
        }

        private static void ChooseFolder(TextBox box)
        {
            // The dialog opens at the box's current path; if the dialog is cancelled, the text
            // stays as it was.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = box.Text })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    box.Text = dialog.SelectedPath;
                }
            }
        }

        private void AddPage(Page page, params Control[] controls)
        {
            // Every page panel uses the same bounds and starts hidden, so panels stack on one spot
            // and ShowPage decides which one is seen.
            FlowLayoutPanel panel = new FlowLayoutPanel { Location = new Point(12, 80), Size = new Size(476, 235), FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
            panel.Controls.AddRange(controls);
            this.pages[page] = panel;
            this.Controls.Add(panel);
        }

        private void ShowPage(Page page)
        {
            string[] heading;
            switch (page)
            {
                case Page.Welcome:
                    // IsUpgrade is read each time the page is shown, so the DetectComplete refresh
                    // switches to the upgrade texts once detection has finished.
                    heading = GreBa.Planner.IsUpgrade
                        ? new[] { Strings.Strings.UpgradePageTitle, Strings.Strings.UpgradePageDescription }
                        : new[] { Strings.Strings.WelcomePageTitle, Strings.Strings.WelcomePageDescription };
                    break;
                case Page.License: heading = new[] { Strings.Strings.LicensePageTitle, Strings.Strings.LicensePageSubtitle }; break;
                case Page.Language: heading = new[] { Strings.Strings.LanguagePageTitle, Strings.Strings.LanguagePageDescription }; break;
                case Page.InstallFolder: heading = new[] { Strings.Strings.InstallFolderPageTitle, Strings.Strings.InstallFolderPageSubtitle }; break;
                case Page.DataLocation: heading = new[] { Strings.Strings.DataLocationTitle, Strings.Strings.DataLocationSubtitle }; break;
                case Page.EseNotice: heading = new[] { Strings.Strings.EseNoticeTitle, Strings.Strings.EseNoticeDescription }; break;
                case Page.Ready: heading = new[] { Strings.Strings.InstallReadyTitle, Strings.Strings.InstallReadyDescription }; break;
                case Page.Modify: heading = new[] { Strings.Strings.ModifyPageTitle, Strings.Strings.ModifyPageDescription }; break;
                case Page.Progress:
                    heading = this.action == LaunchAction.Uninstall ? new[] { Strings.Strings.UninstallPageTitle, Strings.Strings.UninstallPageDescription }
                        : this.action == LaunchAction.Repair ? new[] { Strings.Strings.RepairPageTitle, Strings.Strings.RepairPageDescription }
                        : new[] { Strings.Strings.InstallPageTitle, Strings.Strings.InstallPageDescription };
                    break;
                case Page.Finish: heading = new[] { Strings.Strings.InstallFinishPageTitle, Strings.Strings.InstallFinishPageDescription }; break;
                // Covers Error and any page without a heading of its own.
                default: heading = new[] { Strings.Strings.ErrorPageTitle, Strings.Strings.ErrorPageDescription }; break;
            }
            this.TitleLabel.Text = heading[0];
            this.SubtitleLabel.Text = heading[1];

            // A language is preselected only while nothing is selected, so a choice survives going
            // Back. If the installed language is not in the list, FindIndex gives -1 and Math.Max
            // turns that into the first entry.
            if (page == Page.Language && this.LanguageList.SelectedIndex < 0)
            {
                string installed = GreBa.Planner.GetInstalledLanguage();
                this.LanguageList.SelectedIndex = Math.Max(0, GreBa.Planner.SupportedLanguages.FindIndex(language => language.CodeName == installed));
            }
            // The error labels are filled before the panel becomes visible.
            if (page == Page.Error)
            {
                this.ShowError();
            }

            // The order matters: the old panel is hidden first, current is updated, and only then
            // does UpdateButtons run, because it reads current.
            this.pages[this.current].Visible = false;
            this.pages[page].Visible = true;
            this.current = page;
            this.UpdateButtons();
        }

        private void ShowError()
        {
            string title = Strings.Strings.ErrorMessageTitleInstall;
            string message;
            switch (GreBa.Planner.CurrentErrorMode)
            {
                case Planner.ErrorMode.RebootPending:
                    title = Strings.Strings.ErrorMessageTitleReboot;
                    message = Strings.Strings.ErrorMessageReboot;
                    break;
                case Planner.ErrorMode.WrongOS: message = Strings.Strings.ErrorMessageWinVersion; break;
                case Planner.ErrorMode.WrongBitness: message = Strings.Strings.ErrorMessageBitness; break;
                case Planner.ErrorMode.NoOutlook: message = Strings.Strings.ErrorMessageNoOutlook; break;
                case Planner.ErrorMode.Install: message = Strings.Strings.ErrorMessageInstall; break;
                case Planner.ErrorMode.Uninstall:
                    title = Strings.Strings.ErrorMessageTitleUninstall;
                    message = Strings.Strings.ErrorMessageUninstall;
                    break;
                default:
                    title = Strings.Strings.ErrorMessageTitleUnknown;
                    message = Strings.Strings.ErrorMessageUnknown;
                    break;
            }
            this.ErrorTitleLabel.Text = title;
            this.ErrorMessageLabel.Text = message;
        }

        private void UpdateButtons()
        {
            // On Finish and Error, Next turns into Finish and closes the form (see GoNext), and
            // Cancel is disabled.
            bool end = this.current == Page.Finish || this.current == Page.Error;
            this.Next.Text = end ? Strings.Strings.FinishButton : Strings.Strings.NextButton;
            // Back works only inside InstallPages and never on its first entry: Welcome gives 0
            // and Modify gives -1, so both leave it disabled.
            this.Back.Enabled = Array.IndexOf(InstallPages, this.current) > 0;
            this.Cancel.Enabled = !end;
            // Next waits for the agreement boxes and for non-empty folder paths; the constructor's
            // CheckedChanged and TextChanged handlers re-run this check. Next is disabled on
            // Progress and enabled on every other page.
            switch (this.current)
            {
                case Page.License: this.Next.Enabled = this.LicenseAgreeBox.Checked; break;
                case Page.InstallFolder: this.Next.Enabled = this.InstallFolderBox.Text.Length > 0; break;
                case Page.DataLocation: this.Next.Enabled = this.DataFolderBox.Text.Length > 0; break;
                case Page.EseNotice: this.Next.Enabled = this.EseAgreeBox.Checked; break;
                default: this.Next.Enabled = this.current != Page.Progress; break;
            }
        }

        private void GoNext()
        {
            // Saves what the current page collected before moving on; Ready, Modify, Finish and
            // Error return early instead of advancing.
            switch (this.current)
            {
                case Page.Language:
                    GreBa.Planner.SetLanguage(((LanguagePair)this.LanguageList.SelectedItem).CodeName);
                    break;
                case Page.InstallFolder:
                    // The folders go straight into engine string variables under these names.
                    this.model.Engine.StringVariables["InstallFolder"] = this.InstallFolderBox.Text;
                    break;
                case Page.DataLocation:
                    this.model.Engine.StringVariables["DataFolder"] = this.DataFolderBox.Text;
                    break;
                case Page.Ready:
                case Page.Modify:
                    // The Modify page turns the radio choice into the action that is planned and
                    // shown in the Progress heading.
                    if (this.current == Page.Modify)
                    {
                        GreBa.Planner.GetInstalledLanguage();
                        this.action = this.UninstallChoice.Checked ? LaunchAction.Uninstall : LaunchAction.Repair;
                    }
                    // Progress is shown before planning starts, so the page is already up when the
                    // engine's callbacks arrive.
                    this.ShowPage(Page.Progress);
                    GreBa.Planner.Plan(this.action);
                    return;
                case Page.Finish:
                case Page.Error:
                    this.Close();
                    return;
            }
            // Reached only from Welcome through EseNotice (indices 0 to 5), so index + 1 stays
            // within the array; for example, Language (2) leads to InstallFolder (3).
            this.ShowPage(InstallPages[Array.IndexOf(InstallPages, this.current) + 1]);
        }

        private void AskCancel()
        {
            if (this.Ask(this.Text, Strings.Strings.CancelDialogMessage))
            {
                // During Progress the form stays open: only the flag is set, and the engine stops
                // at its next progress report.
                if (this.current == Page.Progress)
                {
                    this.cancelRequested = true;
                }
                else
                {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// A Yes/No question; true when Yes is chosen.
        /// </summary>
        private bool Ask(string caption, string message)
        {
            // A modal dialog owned by this form and centred on it. Enter answers Yes, Esc answers
            // No, and closing it by its title bar gives Cancel, which counts as No.
            using (Form dialog = new Form { Text = caption, ClientSize = new Size(380, 110), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                Button yes = new Button { Text = Strings.Strings.YesButton, DialogResult = DialogResult.Yes, Location = new Point(200, 75) };
                Button no = new Button { Text = Strings.Strings.NoButton, DialogResult = DialogResult.No, Location = new Point(290, 75) };
                dialog.Controls.AddRange(new Control[] { Describe(message), yes, no });
                // Controls[0] is the message label from Describe, the first control added.
                dialog.Controls[0].Location = new Point(12, 12);
                dialog.AcceptButton = yes;
                dialog.CancelButton = no;
                return dialog.ShowDialog(this) == DialogResult.Yes;
            }
        }
    }
}

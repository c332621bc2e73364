using System;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(BaUi.GreBa))]

namespace BaUi
{
    /// <summary>
    /// GreBA !
    /// Greenshot simple Bootstrap Application
    /// </summary>
    public class GreBa : BootstrapperApplication
    {

        /// <summary>
        /// The current data model
        /// </summary>
        public static Model Model;
        
        /// <summary>
        /// The planner
        /// </summary>
        public static Planner Planner;

        /// <summary>
        /// The main form (wizard)
        /// </summary>
        public static Form WizardForm;

	    /// <summary>
	    /// Main entrance point for the UI
	    /// </summary>
	    protected override void Run() {
            // Create our Model and Planner
			Model = new Model(this);
            // Planner takes the Model, so the Model must be created first.
            Planner = new Planner(Model);
            
            // Load the model from bundle variables, command-line and registry
            Planner.Detect();

            // Decide which dialog or UX halting we will have
            if (Model.Command.Display == Display.Full || Model.Command.Display == Display.Passive) {
                // show the wizard
                WizardForm = new WizardForm(Model);
                // Blocks until the wizard closes, so Model.Result is read only after the user has
                // finished with the dialogs.
                Application.Run(WizardForm);
            } else {
                Model.Engine.Log(LogLevel.Standard, "Starting in non-interactive mode");
				// If we have only the install option go on
                if (Command.Action == LaunchAction.Install) {
                    // Any ErrorMode other than None counts as a failed prerequisite check.
                    if (Planner.PrerequisiteCheck() != Planner.ErrorMode.None) {
                        Model.Engine.Log(LogLevel.Standard, "Prerequisites not met, unable to install");
                        // Exit code 1 reports the prerequisite failure to the engine.
                        Engine.Quit(1);
                    }
                }
                // Runs a message loop with no form; this blocks until Application.Exit is called
                // on this thread.
                Application.Run();
            }

			// And let Burn continue
			Engine.Quit(Model.Result);
        }
	}

}

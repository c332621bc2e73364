using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using BaUi;
using Burn;
using Microsoft.Win32;
using Xunit;

// Each test changes MONO_REGISTRY_PATH for the whole process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A machine of its own for one test: an AppDomain whose registry lives in a new folder, where
    /// the Burn stand-in runs either as a process or, to drive the wizard, on a thread.
    /// </summary>
    public class Machine : MarshalByRefObject
    {
        public const string State = @"Software\BurnStandIn";
        public const string Chain = "1.0.0.0\nvcredist_x86\nvcredist_x64\nGre_x86\nGre_x64\nMountWizard\n";

        /// <summary>
        /// The build's folder: the test runner may load this assembly from a shadow copy.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(Machine).Assembly.CodeBase).LocalPath);

        private Engine engine;
        private Thread thread;
        private int exitCode;

        public static Machine Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Folder };
            return (Machine)AppDomain.CreateDomain(folder, null, setup).CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName);
        }

        public static string Bundle(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        public void Set(string key, string name, string value)
        {
            using (RegistryKey opened = Registry.LocalMachine.CreateSubKey(key))
            {
                opened.SetValue(name, value);
                opened.Flush();
            }
        }

        /// <summary>
        /// 64-bit Outlook 2013: its Bitness value and its install path.
        /// </summary>
        public void SetOutlook64()
        {
            this.Set(@"Software\Microsoft\Office\15.0\Outlook", "Bitness", "x64");
            this.Set(@"Software\Microsoft\Office\15.0\Outlook\InstallRoot", "Path", @"C:\Office15");
        }

        public string Installed()
        {
            using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(State))
            {
                return opened == null ? string.Empty : (string)opened.GetValue("Packages", string.Empty);
            }
        }

        /// <summary>
        /// Runs Burn.exe as a user does; hands back its exit code and what it printed.
        /// </summary>
        public Tuple<int, string> Run(string bundle, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Folder, "Burn.exe"), bundle }.Concat(args))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                bool exited = process.WaitForExit(60000);
                if (!exited)
                {
                    process.Kill();
                }
                Assert.True(exited);
                return Tuple.Create(process.ExitCode, process.StandardOutput.ReadToEnd());
            }
        }

        /// <summary>
        /// Starts the engine on a thread of this domain and hands back a driver of its wizard.
        /// </summary>
        public Driver Start(string bundle, params string[] args)
        {
            this.engine = new Engine();
            this.thread = new Thread(() => this.exitCode = this.engine.Run(new[] { bundle }.Concat(args).ToArray()));
            this.thread.IsBackground = true;
            this.thread.Start();
            while (this.engine.Domain == null)
            {
                Thread.Sleep(20);
            }
            return (Driver)this.engine.Domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
        }

        public int Wait()
        {
            Assert.True(this.thread.Join(60000));
            return this.exitCode;
        }

        public string Variable(string name)
        {
            return this.engine.Variable(name);
        }
    }

    /// <summary>
    /// Lives in the bootstrapper application's domain and works the wizard's controls on its thread.
    /// </summary>
    public class Driver : MarshalByRefObject
    {
        private static object OnForm(Func<WizardForm, object> action)
        {
            for (int i = 0; i < 400 && (GreBa.WizardForm == null || !GreBa.WizardForm.IsHandleCreated); i++)
            {
                Thread.Sleep(50);
            }
            return GreBa.WizardForm.Invoke(action, GreBa.WizardForm);
        }

        private static Control Find(WizardForm form, string control)
        {
            return (Control)typeof(WizardForm).GetField(control).GetValue(form);
        }

        public object Get(string control, string property)
        {
            return OnForm(form => Find(form, control).GetType().GetProperty(property).GetValue(Find(form, control)));
        }

        public void Set(string control, string property, object value)
        {
            OnForm(form => { Find(form, control).GetType().GetProperty(property).SetValue(Find(form, control), value); return null; });
        }

        /// <summary>
        /// Clicks a button without waiting, as a click that opens a dialog returns only when it closes.
        /// </summary>
        public void Press(string button)
        {
            OnForm(form => form.BeginInvoke(new Action(((Button)Find(form, button)).PerformClick)));
        }

        public void SetCulture(string name)
        {
            CultureInfo.DefaultThreadCurrentCulture = new NamedCulture(name);
        }

        /// <summary>
        /// Answers the open Yes/No question.
        /// </summary>
        public void Answer(DialogResult result)
        {
            Form dialog = null;
            for (int i = 0; i < 100 && dialog == null; i++)
            {
                Thread.Sleep(50);
                dialog = (Form)OnForm(form => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form));
            }
            dialog.Invoke(new Action(() => dialog.DialogResult = result));
        }

        /// <summary>
        /// Waits until the page titled by the resource key shows; true when it does.
        /// </summary>
        public bool Shows(string key)
        {
            string title = this.Text(key);
            for (int i = 0; i < 400; i++)
            {
                if ((string)this.Get("TitleLabel", "Text") == title)
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public string Text(string key)
        {
            return new ResourceManager("BaUi.Strings.Strings", typeof(GreBa).Assembly).GetString(key);
        }
    }

    /// <summary>
    /// A culture known by its name alone, as Mono lacks some that the wizard maps, such as pt-AO.
    /// </summary>
    public class NamedCulture : CultureInfo
    {
        private readonly string name;

        public NamedCulture(string name) : base(string.Empty)
        {
            this.name = name;
        }

        public override string Name
        {
            get { return this.name; }
        }
    }
}

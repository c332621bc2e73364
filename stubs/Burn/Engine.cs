// Stand-in for the WiX Burn engine, a Windows host program that doesn't run here. It loads the
// bootstrapper application as Burn's managed host does and plays a bundle given as a text file: the
// bundle's version on its first line, then one package id a line in chain order, each optionally
// followed by the exit code that running the package returns (3010: done, restart required; other
// than 0: failed). What is installed is kept in the registry between runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Burn
{
    public class Engine : MarshalByRefObject, IBootstrapperEngine, ISponsor
    {
        private const string StateKey = @"Software\BurnStandIn";
        private const int NotFound = unchecked((int)0x80070490);
        private const int MoreData = unchecked((int)0x800700EA);
        private const int Cancelled = unchecked((int)0x80070642);
        private const int Failed = unchecked((int)0x80070643);

        private readonly ConcurrentDictionary<string, string> variables = new ConcurrentDictionary<string, string>();
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly List<string[]> chain = new List<string[]>();
        private readonly Dictionary<string, RequestState> planned = new Dictionary<string, RequestState>();
        private HashSet<string> present;
        private Version version;
        private LaunchAction plannedAction;
        private IBootstrapperApplication application;
        private int? exitCode;

        /// <summary>
        /// The AppDomain that the bootstrapper application runs in.
        /// </summary>
        public AppDomain Domain { get; private set; }

        public static void Main(string[] args)
        {
            int code = new Engine().Run(args);
            Console.Out.Flush();
            // Ends at once, as Burn does: Mono's Environment.Exit can crash or hang while the
            // application's UI thread still waits in its message loop.
            _exit(code);
        }

        [DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Usage: Burn.exe BUNDLE [-quiet|-passive] [-repair|-uninstall|-modify] [NAME=VALUE]...
        /// Runs the bundle until the application quits, and hands back the exit code.
        /// </summary>
        public int Run(string[] args)
        {
            string[] lines = File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0).ToArray();
            this.version = new Version(lines[0].Trim());
            this.chain.AddRange(lines.Skip(1).Select(line => line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries)));
            this.present = new HashSet<string>(ReadState("Packages").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            if (Environment.Is64BitOperatingSystem)
            {
                Version os = Environment.OSVersion.Version;
                this.variables["VersionNT64"] = string.Format("{0}.{1}.{2}.0", os.Major, os.Minor, os.Build);
            }

            Display display = Display.Full;
            LaunchAction action = LaunchAction.Install;
            foreach (string arg in args.Skip(1))
            {
                switch (arg.ToLowerInvariant())
                {
                    case "-quiet": case "-q": case "-silent": case "-s": display = Display.None; break;
                    case "-passive": display = Display.Passive; break;
                    case "-repair": action = LaunchAction.Repair; break;
                    case "-uninstall": action = LaunchAction.Uninstall; break;
                    case "-modify": action = LaunchAction.Modify; break;
                    default:
                        string name = arg.Substring(0, arg.IndexOf('='));
                        string value = arg.Substring(name.Length + 1);
                        if (value.Length == 0)
                        {
                            this.variables.TryRemove(name, out value);
                        }
                        else
                        {
                            this.variables[name] = value;
                        }
                        break;
                }
            }

            object boxed = new Command();
            SetField(boxed, "action", action);
            SetField(boxed, "display", display);
            SetField(boxed, "resume", ReadState("RestartPending") == "1" ? ResumeType.RebootPending : ResumeType.None);
            Command command = (Command)boxed;

            string folder = Path.GetDirectoryName(typeof(Engine).Assembly.Location);
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config") };
            this.Domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            Type factoryType = typeof(BootstrapperApplicationFactory);
            BootstrapperApplicationFactory factory = (BootstrapperApplicationFactory)this.Domain.CreateInstanceAndUnwrap(factoryType.Assembly.FullName, factoryType.FullName);
            this.application = factory.Create(this, ref command);
            ((ILease)RemotingServices.GetLifetimeService((MarshalByRefObject)this.application)).Register(this);
            this.application.OnStartup();

            while (this.exitCode == null)
            {
                this.queue.Take()();
            }
            return this.exitCode.Value;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Keeps the application alive however long the wizard waits for its user.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            return TimeSpan.FromMinutes(10);
        }

        private static void SetField(object command, string name, object value)
        {
            typeof(Command).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, value);
        }

        private static string ReadState(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StateKey))
            {
                return key == null ? string.Empty : (string)key.GetValue(name, string.Empty);
            }
        }

        private static void WriteState(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StateKey))
            {
                key.SetValue(name, value);
                key.Flush();
            }
        }

        private PackageState Detected(string id)
        {
            return this.present.Contains(id) ? PackageState.Present : PackageState.Absent;
        }

        private void RunDetect()
        {
            string registered = ReadState("BundleVersion");
            this.application.OnDetectBegin(registered.Length > 0, this.chain.Count);
            Version old = registered.Length > 0 ? new Version(registered) : this.version;
            if (old != this.version)
            {
                long qword = ((long)old.Major << 48) | ((long)old.Minor << 32) | ((long)Math.Max(old.Build, 0) << 16) | (long)Math.Max(old.Revision, 0);
                this.application.OnDetectRelatedBundle("Bundle", RelationType.Upgrade, string.Empty, true, qword, old < this.version ? RelatedOperation.MajorUpgrade : RelatedOperation.Downgrade);
            }
            foreach (string[] package in this.chain)
            {
                this.application.OnDetectPackageBegin(package[0]);
                this.application.OnDetectPackageComplete(package[0], 0, this.Detected(package[0]));
            }
            this.application.OnDetectComplete(0);
        }

        private void RunPlan(LaunchAction action)
        {
            this.plannedAction = action;
            this.application.OnPlanBegin(this.chain.Count);
            foreach (string[] package in this.chain)
            {
                RequestState state = action == LaunchAction.Uninstall ? RequestState.Absent : action == LaunchAction.Repair ? RequestState.Repair : RequestState.Present;
                this.application.OnPlanPackageBegin(package[0], ref state);
                this.planned[package[0]] = state;
                Console.WriteLine("Planned {0}: {1}", package[0], state);
                // Execute and rollback actions are always passed as ActionState.None here, whereas
                // Burn reports the actions it worked out from each package's detected and
                // requested state.
                this.application.OnPlanPackageComplete(package[0], 0, this.Detected(package[0]), state, ActionState.None, ActionState.None);
            }
            this.application.OnPlanComplete(0);
        }

        private void RunApply()
        {
            this.application.OnApplyBegin();
            HashSet<string> before = new HashSet<string>(this.present);
            int status = 0;
            bool restart = false;
            for (int i = 0; i < this.chain.Count && status == 0; i++)
            {
                string id = this.chain[i][0];
                RequestState state = this.planned[id];
                bool installed = this.present.Contains(id);
                bool changes = state == RequestState.Repair || (state == RequestState.Present && !installed) || (state == RequestState.Absent && installed);
                if (!changes)
                {
                    continue;
                }

                this.application.OnExecutePackageBegin(id, true);
                Thread.Sleep(500);
                if (this.application.OnExecuteProgress(id, 100, (i + 1) * 100 / this.chain.Count) == Result.Cancel)
                {
                    status = Cancelled;
                    break;
                }
                int code = this.chain[i].Length > 1 ? int.Parse(this.chain[i][1]) : 0;
                Console.WriteLine("Ran {0} ({1}): exit code {2}", id, state, code);
                status = code == 0 || code == 3010 ? 0 : Failed;
                restart |= code == 3010;
                this.application.OnExecutePackageComplete(id, status, code == 3010 ? ApplyRestart.RestartRequired : ApplyRestart.None, 0);
                if (state == RequestState.Absent)
                {
                    this.present.Remove(id);
                }
                else
                {
                    this.present.Add(id);
                }
            }

            if (status != 0)
            {
                Console.WriteLine("Apply failed, rolling back");
                // Rollback here only restores the set of present packages, without the execute
                // callbacks that Burn sends while it undoes each package.
                this.present = before;
            }
            else if (this.plannedAction == LaunchAction.Install || this.plannedAction == LaunchAction.Uninstall)
            {
                WriteState("BundleVersion", this.plannedAction == LaunchAction.Install ? this.version.ToString() : string.Empty);
            }
            WriteState("Packages", string.Join(";", this.present));
            // A Restart answer only prints a line here; Burn itself restarts the computer in that
            // case.
            if (this.application.OnApplyComplete(status, restart ? ApplyRestart.RestartRequired : ApplyRestart.None) == Result.Restart)
            {
                Console.WriteLine("Restarting");
            }
            else if (restart)
            {
                WriteState("RestartPending", "1");
            }
        }

        public void Detect(IntPtr hwndParent)
        {
            this.queue.Add(this.RunDetect);
        }

        public void Plan(LaunchAction action)
        {
            this.queue.Add(() => this.RunPlan(action));
        }

        public void Apply(IntPtr hwndParent)
        {
            this.queue.Add(this.RunApply);
        }

        public void Quit(int dwExitCode)
        {
            this.queue.Add(() =>
            {
                this.application.OnShutdown();
                Console.WriteLine("Exit code: {0} (0x{0:X8})", dwExitCode);
                this.exitCode = dwExitCode;
            });
        }

        public void Log(LogLevel level, string wzMessage)
        {
            Console.WriteLine("[{0}] {1}", level, wzMessage);
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if (!this.variables.TryGetValue(wzVariable, out value))
            {
                return NotFound;
            }
            if (pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return MoreData;
            }
            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            pcchValue = value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            this.variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        /// <summary>
        /// The value of a string variable, null when it is unset.
        /// </summary>
        public string Variable(string name)
        {
            string value;
            return this.variables.TryGetValue(name, out value) ? value : null;
        }

        // The rest of the engine's interface does nothing here.
        public void CloseSplashScreen() { }
        /// <summary>
        /// Elevation is reported as done without anything happening, whereas Burn starts its
        /// elevated process.
        /// </summary>
        public int Elevate(IntPtr hwndParent) { return 0; }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { return 0; }
        /// <summary>
        /// Every condition evaluates to false in this stub, unlike Burn, which evaluates the
        /// condition against its variables.
        /// </summary>
        public void EvaluateCondition(string wzCondition, out bool pf) { pf = false; }
        /// <summary>
        /// Nothing is written to wzOut and the count is left unchanged, while Burn fills in the
        /// formatted string with its variable references expanded.
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { return 0; }
        /// <summary>
        /// The package count is always 0 here, whereas Burn gives the number of packages in the
        /// chain.
        /// </summary>
        public void GetPackageCount(out int pcPackages) { pcPackages = 0; }
        /// <summary>
        /// Numeric and version variables are never found, and their setters below ignore the value,
        /// unlike Burn, which stores and returns them.
        /// </summary>
        public int GetVariableNumeric(string wzVariable, out long pllValue) { pllValue = 0; return NotFound; }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { pqwValue = 0; return NotFound; }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { pnResult = 0; }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { pnResult = 0; }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { }
        public void SetVariableNumeric(string wzVariable, long llValue) { }
        public void SetVariableVersion(string wzVariable, long qwValue) { }
    }
}

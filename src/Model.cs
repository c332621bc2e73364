/*
 * Wraps a WiX BootstrapperApplication so the UI can reach its Engine and Command and keep an
 * integer Result; LanguagePair couples a display name with a language code.
 */
namespace BaUi
{
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    public class Model
    {
        public Model(BootstrapperApplication bootstrapper)
        {
            this.Bootstrapper = bootstrapper;
        }
        public int Result
        {
            get;
            set;
        }
        public BootstrapperApplication Bootstrapper
        {
            get;
            private set;
        }

        /// <summary>
        /// Read through Bootstrapper on each access, so a null bootstrapper fails here, not in the
        /// constructor.
        /// </summary>
        public Engine Engine
        {
            get
            {
                return this.Bootstrapper.Engine;
            }
        }
        public Command Command
        {
            get
            {
                return this.Bootstrapper.Command;
            }
        }
    }

    public class LanguagePair
    {
        public string LongName
        {
            get;
            set;
        }
        public string CodeName
        {
            get;
            set;
        }
        public LanguagePair(string Name, string Code)
        {
            LongName = Name;
            CodeName = Code;
        }
        /// <summary>
        /// String conversion shows the long name, never the code.
        /// </summary>
        public override string ToString()
        {
            return LongName;
        }
    }
}

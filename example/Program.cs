// Stands in for InstallUtil, or the setup's custom action step: it hands Installer1 each
// /name=value argument as a context parameter, then runs Install, or Uninstall for a bare /u.
using System.Collections;
using System.Configuration.Install;

namespace SetupCustomAction
{
    class Program
    {
        static void Main(string[] args)
        {
            using (Installer1 installer = new Installer1())
            {
                installer.Context = new InstallContext();
                bool uninstall = false;
                foreach (string arg in args)
                {
                    int equals = arg.IndexOf('=');
                    if (equals > 0)
                        installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                    else if (arg == "/u")
                        uninstall = true;
                }
                // InstallUtil hands Uninstall the state that Install saved; this example keeps none.
                if (uninstall)
                    installer.Uninstall(null);
                else
                    installer.Install(new Hashtable());
            }
        }
    }
}

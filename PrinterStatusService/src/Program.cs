/*
 * Entry point that either installs or uninstalls the service executable from the command line, or
 * runs the service. A first argument of /i or /u goes to TryInstall. TryInstall checks the
 * installed services through IsServiceExists before it calls the framework installer. The
 * installer finds PssServiceInstaller through its RunInstaller attribute. Any other argument, or
 * none, starts Service under the service control manager.
 */
namespace PrinterStatusService
{
    using System.Configuration.Install;
    using System.ServiceProcess;

    static class Program
    {
        public static void Main(string[] args)
        {
            if (1 <= args.Length)
            {
                // An install or uninstall ends the process here; an unrecognised first argument
                // falls through to the service start below.
                if (TryInstall(args[0]))
                {
                    return;
                }
            }

            // インストール/アンインストール時以外はサービスとして起動する
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new Service() };
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Returns true whenever the argument is /i or /u, even when nothing is done because the
        /// service is already in the wanted state; only the service name is checked, not the
        /// executable path.
        /// </summary>
        public static bool TryInstall(string arg)
        {
            // ToLowerInvariant, so that /I stays /i in every culture.
            string arg_lower = arg.ToLowerInvariant();
            string path = System.AppDomain.CurrentDomain.BaseDirectory;
            // The installer always gets the executable beside the running assembly, under a fixed
            // file name, whatever name the process was started with.
            path = System.IO.Path.Combine(path, "PrinterStatusService.exe");

            if (arg_lower == "/i")
            {
                if (IsServiceExists("PrinterStatusService"))
                {
                    System.Console.WriteLine("既にインストールされています。");
                }
                else
                {
                    string[] args_i = { path };
                    ManagedInstallerClass.InstallHelper(args_i);
                }
                return true;
            }
            else if (arg_lower == "/u")
            {
                if (IsServiceExists("PrinterStatusService") == false)
                {
                    System.Console.WriteLine("サービスがインストールされていません。");
                }
                else
                {
                    // The /u flag placed before the path makes InstallHelper uninstall the
                    // assembly instead of installing it.
                    string[] args_u = { "/u", path };
                    ManagedInstallerClass.InstallHelper(args_u);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks every installed service and compares names with ordinal, case-sensitive string
        /// equality, so a name differing only in case is not found.
        /// </summary>
        public static bool IsServiceExists(string name)
        {
            ServiceController[] services
                = ServiceController.GetServices();

            foreach (ServiceController sc in services)
            {
                if (sc.ServiceName == name)
                {
                    return true;
                }
            }
            return false;
        }

        [System.ComponentModel.RunInstaller(true)]
        public class PssServiceInstaller : Installer
        {
            /// <summary>
            /// Registers the service to run under the LocalService account and to start
            /// automatically; both installers must be added for InstallHelper to create the service
            /// entry.
            /// </summary>
            public PssServiceInstaller()
            {
                var spi = new ServiceProcessInstaller();
                spi.Username = System.Environment.UserName;
                spi.Account = ServiceAccount.LocalService;

                var si = new ServiceInstaller();
                si.ServiceName = "PrinterStatusService";
                si.DisplayName = "Printer Status Service";
                si.Description = "ユーティリティドライバのサービスです。";
                si.StartType = ServiceStartMode.Automatic;

                this.Installers.Add(spi);
                this.Installers.Add(si);
            }
        }
    }
}

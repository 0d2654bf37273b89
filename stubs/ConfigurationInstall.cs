// Stand-in for System.Configuration.Install (installutil's installer classes), compiled into the
// service in place of that framework reference when it is not built on Windows. InstallHelper
// writes the services that the assembly's RunInstaller(true) installers describe into the service
// table of the Service Control Manager stand-in (ServiceProcess.cs), or with /u removes them.
namespace System.Configuration.Install
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.ServiceProcess;

    public class Installer : Component
    {
        public InstallerCollection Installers { get; } = new InstallerCollection();
    }

    public class InstallerCollection : Collection<Installer>
    {
        public void AddRange(Installer[] value)
        {
            foreach (Installer installer in value)
            {
                Add(installer);
            }
        }
    }

    public static class ManagedInstallerClass
    {
        /// <summary>
        /// Unlike the framework's InstallHelper, which runs each installer's Install or Uninstall
        /// (custom installer code included), this stub calls no installer methods: it only copies
        /// ServiceInstaller properties and the ServiceProcessInstaller Account into table files,
        /// ignoring Username and Password.
        /// </summary>
        public static void InstallHelper(string[] args)
        {
            bool uninstall = args[0].ToLower() == "/u";
            var installers = Assembly.LoadFrom(args[args.Length - 1]).GetExportedTypes()
                .Where(t => typeof(Installer).IsAssignableFrom(t)
                         && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .Select(t => (Installer)Activator.CreateInstance(t));

            foreach (Installer installer in installers)
            {
                ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().FirstOrDefault();
                foreach (ServiceInstaller service in installer.Installers.OfType<ServiceInstaller>())
                {
                    if (uninstall)
                    {
                        System.IO.File.Delete(ServiceTable.Find(service.ServiceName));
                        Console.WriteLine("Service " + service.ServiceName + " removed.");
                        continue;
                    }
                    ServiceTable.Write(service.ServiceName, new Dictionary<string, string>
                    {
                        { "name", service.ServiceName },
                        { "display", service.DisplayName },
                        { "description", service.Description },
                        { "start", service.StartType.ToString() },
                        { "account", process == null ? "" : process.Account.ToString() },
                        { "status", ServiceControllerStatus.Stopped.ToString() },
                    });
                    Console.WriteLine("Service " + service.ServiceName + " installed.");
                }
            }
        }
    }
}

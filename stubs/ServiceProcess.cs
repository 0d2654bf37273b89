// Stand-in for the Windows Service Control Manager and System.ServiceProcess, compiled into the
// service in place of that framework reference when it is not built on Windows (Mono on Linux does
// not implement it). Its service table is the folder that the environment variable SCM_DIR names:
// one file per service, named as the service, of key=value lines (name, display, description,
// start, account, status). Run starts the services, waits for Ctrl-C (SIGINT), then stops them.
namespace System.ServiceProcess
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public enum ServiceAccount
    {
        LocalService = 0,
        LocalSystem = 2
    }

    public enum ServiceStartMode
    {
        Automatic = 2
    }

    static class ServiceTable
    {
        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SCM_DIR") ?? ""; }
        }

        public static string[] Files()
        {
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder) : new string[0];
        }

        // Names are matched without regard to case, as on Windows.
        public static string Find(string name)
        {
            return Files().FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        }

        public static Dictionary<string, string> Read(string file)
        {
            return File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
        }

        public static void Write(string name, Dictionary<string, string> entry)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(Path.Combine(Folder, name), entry.Select(e => e.Key + "=" + e.Value));
        }
    }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public static void Run(ServiceBase[] services)
        {
            var interrupt = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT);
            foreach (ServiceBase service in services)
            {
                service.OnStart(new string[0]);
                Console.WriteLine(service.ServiceName + " started; Ctrl-C stops it.");
            }
            interrupt.WaitOne();
            foreach (ServiceBase service in services)
            {
                service.OnStop();
                Console.WriteLine(service.ServiceName + " stopped.");
            }
        }
    }

    public class ServiceController : Component
    {
        public ServiceController(string name, string machineName)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                string file = ServiceTable.Find(ServiceName);
                if (file == null)
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ServiceTable.Read(file)["status"]);
            }
        }

        public static ServiceController[] GetServices()
        {
            return ServiceTable.Files().Select(f => new ServiceController(Path.GetFileName(f), ".")).ToArray();
        }
    }

    public class ServiceProcessInstaller : System.Configuration.Install.Installer
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ServiceStartMode StartType { get; set; }
    }
}

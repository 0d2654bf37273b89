using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs PrinterStatusService.exe under Mono as its users start it: in a folder of its own that
    /// holds the settings files under the Windows paths the service reads, with the service table
    /// (SCM_DIR) and the spooler (SPOOLER_DIR) of the stand-ins inside it; stopped with SIGINT.
    /// </summary>
    sealed class ServiceRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pss-" + Guid.NewGuid().ToString("N"));
        public readonly int CommandPort = FreePort();
        public string Language = "C.UTF-8";
        readonly StringBuilder output = new StringBuilder();
        Process process;

        public ServiceRun(bool spoolerRunning = true)
        {
            Write(@"scm/Spooler", "status=" + (spoolerRunning ? "Running" : "Stopped") + "\n");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public void Write(string name, string text) => Write(name, Encoding.UTF8.GetBytes(text));

        public void Write(string name, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllBytes(PathOf(name), bytes);
        }

        public string Read(string name) => File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : null;

        public byte[] Out(string printer) => File.Exists(PathOf("spool/" + printer + "/out")) ? File.ReadAllBytes(PathOf("spool/" + printer + "/out")) : new byte[0];

        /// <summary>
        /// The service's settings (an options line, then "name,type" lines, CR LF ended), each
        /// printer in the spooler on a port of its own, and remote_setting.ini in the last
        /// printer's folder, where the service reads it, giving the command port.
        /// </summary>
        public void Settings(string options, params string[] printers)
        {
            Write(@"C:\VelnerixService\PrinterStatusService.ini", string.Concat(new[] { options }.Concat(printers).Select(l => l + "\r\n")));
            foreach (string name in printers.Select(p => p.Split(',')[0]))
            {
                Write("spool/" + name + "/port", "PORT_" + name);
            }
            string last = printers.Last().Split(',')[0];
            Write(@"C:\VelnerixDriver\" + last + @"\remote_setting.ini", "command=" + CommandPort + "\ntimeout=1000\n");
        }

        /// <summary>An SK1 printer that answers ResetLM's type, ROM and memory-switch queries (switch 0x05).</summary>
        public void Sk1(string name, byte[] raw)
        {
            Write("spool/" + name + "/raw", raw);
            Write("spool/" + name + "/reply/1d4967", "_SD3-21");
            Write("spool/" + name + "/reply/1d4965", "_V1.23\0");
            Write("spool/" + name + "/reply/125208", new byte[] { 0x10, 0x02, 0x05, 0x10, 0x03 });
        }

        // The programs are run from the test folder, where the spooler stand-in lies beside them
        // (xunit runs the tests from a shadow copy).
        Process Launch(string program, string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["SCM_DIR"] = PathOf("scm");
            info.EnvironmentVariables["SPOOLER_DIR"] = PathOf("spool");
            info.EnvironmentVariables["LANG"] = Language;
            info.EnvironmentVariables["LC_ALL"] = Language;
            var started = Process.Start(info);
            started.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            started.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Runs the service's program to its end with these arguments; gives what it printed.</summary>
        public string Run(params string[] args) => RunToEnd("PrinterStatusService.exe", args);

        public string RunMenu(params string[] args) => RunToEnd("PrinterStatusMenu.exe", args);

        string RunToEnd(string program, string[] args)
        {
            lock (output) output.Clear();
            Launch(program, args).WaitForExit();
            return Output;
        }

        /// <summary>Starts the service and waits until its OnStart has returned.</summary>
        public void Start()
        {
            process = Launch("PrinterStatusService.exe", new string[0]);
            if (!Wait(() => Output.Contains("started") || process.HasExited, 30))
            {
                throw new TimeoutException("the service did not start: " + Output);
            }
        }

        /// <summary>Ctrl-C; true when the service stopped and its process ended.</summary>
        public bool Stop()
        {
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
            bool ended = process.WaitForExit(60000);
            return ended && Output.Contains("stopped");
        }

        /// <summary>
        /// One request as ServerData reads it: a length byte counting itself, the command byte, the
        /// printer index and any further bytes; gives what came back until the server closed or
        /// fell silent.
        /// </summary>
        public byte[] Ask(byte command, byte index, params byte[] more)
        {
            return Send(new byte[] { (byte)(3 + more.Length), command, index }.Concat(more).ToArray());
        }

        public byte[] Send(byte[] bytes)
        {
            using (var client = new TcpClient("127.0.0.1", CommandPort))
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
                return ReadAll(client);
            }
        }

        static byte[] ReadAll(TcpClient client)
        {
            client.ReceiveTimeout = 1500;
            var answer = new MemoryStream();
            var buffer = new byte[4096];
            try
            {
                for (int n; (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0;)
                {
                    answer.Write(buffer, 0, n);
                }
            }
            catch (IOException)
            {
            }
            return answer.ToArray();
        }

        /// <summary>The text that commands 0x02, 0x04 and 0x05 answer: a length byte, then UTF-16 text.</summary>
        public string Text(byte command, byte index)
        {
            byte[] answer = Ask(command, index);
            return answer.Length == 0 ? null : Encoding.Unicode.GetString(answer, 1, answer.Length - 1);
        }

        /// <summary>
        /// Waits until the printer reads online and its start is over: when a worker's first turn
        /// runs before OnStart raises update_flag, the next turn's refresh runs ResetLM once more.
        /// </summary>
        public bool WaitOnline(byte index)
        {
            bool online = Wait(() => Text(0x05, index) == "TRUE");
            Thread.Sleep(1500);
            return online;
        }

        public static bool Wait(Func<bool> condition, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

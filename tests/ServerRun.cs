/*
 * Runs the built server as a separate process from a fresh temp copy of its build output, with the
 * stubs folder first on PATH. Its standard output and error are collected into one buffer that
 * tests poll. The constructor copies the build and writes the requested port into the copy's
 * exe.config. A test then calls Start or StartConsole, waits for text or for exit, types lines to
 * standard input, and probes ports over HTTP or TCP. Dispose kills a process that is still running
 * and deletes the copy. The assembly attribute turns off parallel tests, because the tests share
 * ports and one machine-wide file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Daldarix.Queue.Server.Tests
{
    /// <summary>
    /// Runs the built program as a user does: from a copy of its output folder, with stubs/ on PATH.
    /// </summary>
    internal sealed class ServerRun : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test binaries to the first folder that contains
        /// stubs.
        /// </summary>
        private static readonly string Root = FindRoot();
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public ServerRun(int settingPort)
        {
            // A unique folder for each run, so runs do not share copied files or config.
            Folder = Path.Combine(Path.GetTempPath(), "queue-server-" + Guid.NewGuid().ToString("N"));
            // Takes the name of the folder above the test binaries' folder, for example Debug for
            // .../bin/Debug/net48/. It then copies the src build for that configuration.
            string built = Path.Combine(Root, "src", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
            Directory.CreateDirectory(Folder);
            // Copies top-level files only; subfolders of the build output are not copied.
            foreach (string file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            XDocument appConfig = XDocument.Load(AppConfig);
            // Element returns the first match at each step. So this writes the value of whichever
            // setting comes first in the Settings section, which the port tests read back as the
            // server's port.
            appConfig.Root.Element("applicationSettings").Element("Daldarix.Cloud.Common.Properties.Settings").Element("setting").Element("value").Value = settingPort.ToString();
            appConfig.Save(AppConfig);
        }

        public string Folder { get; private set; }

        public string AppConfig
        {
            get { return Path.Combine(Folder, "Daldarix.Queue.Server.exe.config"); }
        }

        public string Output
        {
            // Locked because the output handlers append from other threads while tests read the
            // buffer.
            get { lock (output) return output.ToString(); }
        }

        public void Start(string fileName, string arguments, string workingDirectory = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory ?? Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Putting stubs first on PATH means a program found in stubs wins over one of the same
            // name elsewhere on PATH.
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            process = new Process { StartInfo = startInfo };
            // Both streams append to one buffer, so text checks also see standard error. At end of
            // stream e.Data is null, which appends an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // Reading starts only after Start. Without it, the server could block once a pipe's
            // buffer fills.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void StartConsole(string arguments)
        {
            // The exe name is relative; it resolves because WorkingDirectory defaults to the
            // copied Folder.
            Start("mono", "Daldarix.Queue.Server.exe " + arguments);
        }

        /// <summary>
        /// Waits until the output holds the text, or the program has ended.
        /// </summary>
        public bool WaitFor(string text)
        {
            // Polls every 100 ms for at most 300 tries, about 30 seconds. It stops early once the
            // process has ended, and the final check still reports whether the text arrived.
            for (int i = 0; i < 300 && !Output.Contains(text) && !process.HasExited; i++)
            {
                Thread.Sleep(100);
            }
            return Output.Contains(text);
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        public bool WaitForExit()
        {
            // Waits up to 30 seconds and returns false if the process is still running by then.
            return process.WaitForExit(30000);
        }

        public string ReadFile(string name)
        {
            return File.ReadAllText(Path.Combine(Folder, name));
        }

        /// <summary>
        /// A WebException that carries a response, such as a 404, is turned into that response, so
        /// its status is returned instead of thrown. A failure with no response, such as a refused
        /// connection, still throws.
        /// </summary>
        public static HttpStatusCode Get(int port, string path, out string body)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)WebRequest.Create(string.Format("http://127.0.0.1:{0}/{1}", port, path)).GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                body = reader.ReadToEnd();
                return response.StatusCode;
            }
        }

        public static bool IsListening(int port)
        {
            try
            {
                // A completed connect means something accepts on the port. A refused connect
                // throws SocketException, which is read as not listening.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Kills a server the test left running, for example after a failed assertion, so its
            // port is freed before the folder is deleted.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // At the filesystem root Parent is null. So if no folder above holds stubs, the loop
            // ends in a NullReferenceException.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}

/*
 * Checks how the server picks its listening port from three inputs: the machine-wide shared file,
 * the exe.config setting, and ports already taken. It also checks which files the chosen port is
 * written back to. Take holds ports with TcpListeners for the whole test, and Dispose stops them
 * and deletes the shared file. The shared file sits in the machine-wide data folder, so these
 * tests change state outside their own temp folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Daldarix.Common.Base.PathSettings;
using Xunit;

namespace Daldarix.Queue.Server.Tests
{
    public class PortTests : IDisposable
    {
        /// <summary>
        /// The same machine-wide path the server is expected to read. Every test in this class that
        /// uses a shared file writes and deletes this one path.
        /// </summary>
        private static readonly string SharedFile = Path.Combine(FolderPaths.ProgramDataViz, "MachineSharedSettings.xml");
        /// <summary>
        /// Listeners kept open so their ports stay taken until Dispose stops them.
        /// </summary>
        private readonly List<TcpListener> takenPorts = new List<TcpListener>();

        [Fact]
        public void SharedFilePortWinsAndIsWrittenToTheDreamFile()
        {
            WriteSharedFile("<MachineSetting><local-queue-port>18130</local-queue-port></MachineSetting>");
            // The exe.config says 18120 but the shared file says 18130. The server must listen on
            // 18130 and write it into QueueServerConfig.xml, while the exe.config value stays
            // 18120.
            using (ServerRun run = new ServerRun(18120))
            {
                run.StartConsole("-c");
                Assert.True(run.WaitFor("Queue Server started"), run.Output);
                string body;
                Assert.Equal(HttpStatusCode.OK, ServerRun.Get(18130, "Queue", out body));
                string dreamFile = run.ReadFile("QueueServerConfig.xml");
                Assert.Contains("<http-port>18130</http-port>", dreamFile);
                Assert.Contains("<queue-endpoint>http://localhost:18130/Queue</queue-endpoint>", dreamFile);
                Assert.Contains("<value>18120</value>", run.ReadFile("Daldarix.Queue.Server.exe.config"));
                run.Type("quit");
            }
        }

        [Fact]
        public void TakenPortMovesOnAndTheNewPortIsWrittenToAllThreeFiles()
        {
            WriteSharedFile("<MachineSetting><local-queue-port>18140</local-queue-port></MachineSetting>");
            // Takes 18140 only, so the search should move one port up, to 18141.
            Take(18140, 1);
            using (ServerRun run = new ServerRun(18120))
            {
                // Started from another folder, as the Service Control Manager starts it.
                run.Start("mono", Path.Combine(run.Folder, "Daldarix.Queue.Server.exe") + " -c", Path.GetTempPath());
                Assert.True(run.WaitFor("Queue Server started"), run.Output);
                string output = run.Output;
                string rule = "netsh advfirewall firewall add rule name=Daldarix.Queue.Server protocol=TCP dir=in localport={0} action=allow";
                Assert.Contains(string.Format(rule, 18140), output);
                // The firewall rule for 18141 must appear in the output before the line reporting
                // the host created on that port.
                Assert.True(output.IndexOf(string.Format(rule, 18141)) < output.IndexOf("Created new DreamHost at port 18141"), output);
                string body;
                Assert.Equal(HttpStatusCode.OK, ServerRun.Get(18141, "Queue", out body));
                Assert.Contains("<http-port>18141</http-port>", run.ReadFile("QueueServerConfig.xml"));
                Assert.Contains("<queue-endpoint>http://localhost:18141/Queue</queue-endpoint>", run.ReadFile("QueueServerConfig.xml"));
                // After moving on, 18141 replaces 18140 in the shared file and 18120 in the
                // exe.config, as well as going into QueueServerConfig.xml: the three files in the
                // test name.
                Assert.Contains("<local-queue-port>18141</local-queue-port>", File.ReadAllText(SharedFile));
                Assert.Contains("<value>18141</value>", run.ReadFile("Daldarix.Queue.Server.exe.config"));
                run.Type("quit");
                Assert.True(run.WaitForExit());

                // With the shared file gone, the second run must take 18141 from the exe.config
                // that the first run rewrote.
                File.Delete(SharedFile);
                run.StartConsole("-c");
                Assert.True(run.WaitFor("CurrentPort set to 18141"), run.Output);
                run.Type("quit");
                Assert.True(run.WaitForExit());
            }
        }

        [Fact]
        public void SharedFileWithoutNumericPortIsLeftAlone()
        {
            // The port value is not a number. The test expects the file to stay exactly as
            // written, while the taken exe.config port 18150 moves on to 18151.
            string shared = "<MachineSetting><local-queue-port>auto</local-queue-port></MachineSetting>";
            WriteSharedFile(shared);
            Take(18150, 1);
            using (ServerRun run = new ServerRun(18150))
            {
                run.StartConsole("-c");
                Assert.True(run.WaitFor("Queue Server started"), run.Output);
                Assert.Equal(shared, File.ReadAllText(SharedFile));
                Assert.Contains("<value>18151</value>", run.ReadFile("Daldarix.Queue.Server.exe.config"));
                run.Type("quit");
            }
        }

        [Fact]
        public void AllElevenPortsTakenFailsAndEnds()
        {
            // Takes 18160 through 18170, eleven ports in all, which is the full range the server
            // is expected to try.
            Take(18160, 11);
            using (ServerRun run = new ServerRun(18160))
            {
                run.StartConsole("-c");
                Assert.True(run.WaitForExit());
                Assert.Contains("Failed to start dream host on port range 18160-18170", run.Output);
                Assert.Contains("localport=18170 action=allow", run.Output);
                // No started message and no rule for 18171 show that the search stops after ten
                // steps up from the configured port: 18160 + 10 = 18170.
                Assert.DoesNotContain("Server started", run.Output);
                Assert.DoesNotContain("localport=18171", run.Output);
            }
        }

        /// <summary>
        /// Listens on count ports from firstPort upward, on all addresses. For example, Take(18160,
        /// 11) holds 18160 to 18170. Start throws if a port is already in use, failing the test
        /// before the server runs.
        /// </summary>
        private void Take(int firstPort, int count)
        {
            foreach (int port in Enumerable.Range(firstPort, count))
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                takenPorts.Add(listener);
            }
        }

        /// <summary>
        /// Creates the data folder first, because WriteAllText does not create missing folders.
        /// </summary>
        private static void WriteSharedFile(string text)
        {
            Directory.CreateDirectory(FolderPaths.ProgramDataViz);
            File.WriteAllText(SharedFile, text);
        }

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards. So every test frees
        /// its taken ports and removes the shared file before the next one starts.
        /// </summary>
        public void Dispose()
        {
            takenPorts.ForEach(listener => listener.Stop());
            File.Delete(SharedFile);
        }
    }
}

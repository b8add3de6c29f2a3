/*
 * Runs the server under mono-service and checks that it mounts the chosen service in service mode.
 * It then checks that SIGTERM stops it and frees its port, that a missing config makes it end, and
 * that install and uninstall finish without error output.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace Daldarix.Queue.Server.Tests
{
    public class ServiceTests
    {
        [Theory]
        [InlineData("", "Queue")]
        [InlineData("-j", "JobProcessor")]
        public void ServiceStartsInServiceModeAndTermStopsIt(string flag, string path)
        {
            using (ServerRun run = new ServerRun(18100))
            {
                string lockFile = Path.Combine(run.Folder, "service.lock");
                // -d sets mono-service's working folder and -l its lock file, which holds the
                // process id the test later signals. An empty flag should mount Queue and -j
                // should mount JobProcessor.
                run.Start("mono-service", string.Format("--debug -d:{0} -l:{1} {0}/Daldarix.Queue.Server.exe {2}", run.Folder, lockFile, flag));
                Assert.True(run.WaitFor("End of ConfigureQueue"), run.Output);

                string body;
                Assert.Equal(HttpStatusCode.OK, ServerRun.Get(18100, path, out body));
                Assert.Contains("<mode>service</mode>", body);

                // SIGTERM to the process id from the lock file tells mono-service to stop. The
                // process must then exit and release port 18100.
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(run.WaitForExit());
                Assert.False(ServerRun.IsListening(18100));
            }
        }

        [Fact]
        public void ServiceFailsToStartWhenNoHostComesUp()
        {
            using (ServerRun run = new ServerRun(18100))
            {
                // With QueueServerConfig.xml removed, the test expects ConfigureQueue to throw and
                // the service process to end on its own.
                File.Delete(Path.Combine(run.Folder, "QueueServerConfig.xml"));
                run.Start("mono-service", string.Format("--debug -d:{0} -l:{0}/service.lock {0}/Daldarix.Queue.Server.exe", run.Folder));
                Assert.True(run.WaitForExit(), run.Output);
                Assert.Contains("Exception thrown for ConfigureQueue", run.Output);
            }
        }

        [Fact]
        public void InstallAndUninstallRunToTheirEnd()
        {
            // The installer is only constructed here to read DelayedAutoStart; nothing is
            // installed by this line.
            Assert.True(new QueueHostInstaller().DelayedAutoStart);
            using (ServerRun run = new ServerRun(18110))
            {
                run.StartConsole("-install");
                Assert.True(run.WaitForExit());
                Assert.Contains("installing", run.Output);
                Assert.DoesNotContain("Error", run.Output);
            }
            using (ServerRun run = new ServerRun(18110))
            {
                run.StartConsole("-u");
                Assert.True(run.WaitForExit());
                Assert.Contains("uninstalling", run.Output);
                Assert.DoesNotContain("Error", run.Output);
            }
        }
    }
}

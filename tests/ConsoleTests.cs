/*
 * Runs the built server in console mode and checks which service it mounts and with what config,
 * both over HTTP and from its output. It also checks that typing quit ends the process and frees
 * the port. Each test uses its own port, so a listener left over from one test cannot satisfy
 * another.
 */
using System.Net;
using Xunit;

namespace Daldarix.Queue.Server.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void QueueServerMountsQueueServiceAndQuitFreesThePort()
        {
            // ServerRun writes 18080 into the copied exe.config. The server is then expected to
            // listen on that port and name it in its firewall rule.
            using (ServerRun run = new ServerRun(18080))
            {
                run.StartConsole("-console");
                Assert.True(run.WaitFor("Queue Server started. Type quit to stop the server"), run.Output);
                Assert.Contains("netsh advfirewall firewall add rule name=Daldarix.Queue.Server protocol=TCP dir=in localport=18080 action=allow", run.Output);

                string body;
                // The stub host answers GET /Queue with the XML config the service was mounted
                // with. So the asserts below check that config (mode, product settings,
                // isLocalQueue), not any queue behaviour.
                Assert.Equal(HttpStatusCode.OK, ServerRun.Get(18080, "Queue", out body));
                Assert.Contains("<class>Daldarix.QueueServer.Common.QueueService</class>", body);
                Assert.Contains("<mode>console</mode>", body);
                Assert.Contains("<product-name>QueueServer</product-name>", body);
                Assert.Contains("<isLocalQueue>True</isLocalQueue>", body);

                run.Type("quit");
                Assert.True(run.WaitForExit());
                // IsListening tries a TCP connect, so this passes only once quit has closed the
                // host's listener.
                Assert.False(ServerRun.IsListening(18080));
            }
        }

        [Fact]
        public void JobProcessorFlagAnywhereMountsJobProcessorFromItsOwnConfig()
        {
            using (ServerRun run = new ServerRun(18090))
            {
                // The job processor flag comes after other flags, to show that its position among
                // the arguments does not matter.
                run.StartConsole("-c -x -jobprocessor");
                Assert.True(run.WaitFor("Job Processor Server started"), run.Output);
                Assert.Contains("JobProcessorConfig.xml", run.Output);

                string body;
                Assert.Equal(HttpStatusCode.OK, ServerRun.Get(18090, "JobProcessor", out body));
                Assert.Contains("<class>Daldarix.QueueServer.Common.JobProcessorService</class>", body);
                // Only the job processor is mounted. The exe.config port 18090 goes into
                // JobProcessorConfig.xml, while QueueServerConfig.xml keeps its 8080.
                Assert.Equal(HttpStatusCode.NotFound, ServerRun.Get(18090, "Queue", out body));
                Assert.Contains("<http-port>18090</http-port>", run.ReadFile("JobProcessorConfig.xml"));
                Assert.Contains("<http-port>8080</http-port>", run.ReadFile("QueueServerConfig.xml"));
                run.Type("quit");
                Assert.True(run.WaitForExit());
            }
        }
    }
}

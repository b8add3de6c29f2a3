/*
 * Runs the queue server process, with the first argument choosing one of four actions: install the
 * Windows service, uninstall it, run interactively in a console, or run as the service. Install
 * and uninstall use an AssemblyInstaller over the assembly holding QueueHostService, which finds
 * that assembly's installer classes marked with RunInstaller. Console mode builds a
 * QueueConfiguration directly and keeps it alive until "quit" is typed. Service mode passes the
 * flags to QueueHostService, whose OnStart builds its own configuration. A -j or -jobprocessor
 * flag anywhere in the arguments makes either run mode host the job processor instead of the
 * queue.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Daldarix.Cloud.Common;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.PathSettings;
using Daldarix.Common.Base.Services;

namespace Daldarix.Queue.Server
{
    public class DreamHostProcess
    {
        /// <summary>
        /// Used only in the console start-up message, and CheckForJobProcessorFlag changes it.
        /// </summary>
        private static String serverDisplayName = "Queue";

        /// <summary>
        /// True only while ServiceBase.Run is executing, so exceptions from the service run are
        /// logged and rethrown, while failures elsewhere in Main are only logged.
        /// </summary>
        private static bool rethrow;
        private static bool launchJobProcessor;

        /// <summary>
        /// Set only on the console path, and the finally block in Main disposes it.
        /// </summary>
        private static QueueConfiguration config;
        private static QueueHostService queueService;

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly QueueServerProductSettings ProductSettings = new QueueServerProductSettings();
        
        [STAThread]
        public static void Main(String[] args)
        {
            try
            {
                String commandlineArg = String.Empty;
                if (args.Length > 0)
                {
                    // Only the first argument selects the mode, and only it is lowercased. For
                    // example, "-C -J" runs the console, but the -J is not matched, because
                    // CheckForJobProcessorFlag compares exactly.
                    commandlineArg = args[0].ToLowerInvariant();
                    Logger.InfoFormat("Main in DreamHostProcess commandline param: {0}", commandlineArg);
                }
                else
                {
                    Logger.Info("Main in DreamHostProcess. No args");
                }

                switch (commandlineArg)
                {
                    case "-i":
                    case "-install":
                        Install(false, args);
                        return;
                    case "-u":
                    case "-uninstall":
                        Install(true, args);
                        return;
                    case "-c":
                    case "-console":                        
                        // Must run before Configure so that launchJobProcessor is set when the
                        // config file and service are chosen.
                        CheckForJobProcessorFlag(args);
                        config = new QueueConfiguration();
                        config.Configure("console", launchJobProcessor, IsLocalQueue(), ProductSettings);
                        Logger.InfoFormat("{0} Server started. Type quit to stop the server", serverDisplayName);
                        string command;
                        // Blocks until the exact line "quit" is read, or until standard input ends
                        // and ReadLine returns null.
                        do
                        {
                            command = Console.ReadLine();
                        }
                        while (command != null && !command.Equals("quit"));

                        Logger.Info("Shutting down the server. Please wait");
                        // config is not nulled here, so the finally block disposes it again, and
                        // on that second call QueueConfiguration.Dispose finds its host already
                        // null.
                        config.Dispose();
                        break;
                    default:
                        CheckForJobProcessorFlag(args);
                        Logger.Info("Creating QueueHostService");
                        queueService = new QueueHostService();                        
                        queueService.Init(launchJobProcessor, IsLocalQueue());
                        rethrow = true;
                        Logger.Info("Calling ServiceBase.Run");
                        // Blocks until the service is stopped.
                        ServiceBase.Run(queueService);
                        rethrow = false;
                        Logger.Debug("Done with main()");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.FatalFormat("Exception caught by DreamHostProcess.");
                Logger.Error("Exception : {0}", ex);
                if (rethrow)
                {
                    throw;
                }
            }
            finally
            {
                // Also runs when Configure throws, because config was assigned before the call.
                if (config != null)
                {
                    Logger.Info("Disposing config");
                    config.Dispose();
                    config = null;
                }
            }
        }
        
        private static void CheckForJobProcessorFlag(String[] args)
        {
            if (args.Contains("-j") || args.Contains("-jobprocessor"))
            {
                serverDisplayName = "Job Processor";
                launchJobProcessor = true;
                Logger.Info("Received J flag for job processor!");
            }                                        
        }

        private static bool IsLocalQueue()
        {
            // Everything is local queue
            return true;
        }

        public static void Install(bool undo, String[] args)
        {
            try
            {
                Logger.Info(undo ? "uninstalling" : "installing");
                using (AssemblyInstaller inst = new AssemblyInstaller(typeof(QueueHostService).Assembly, args))
                {
                    IDictionary state = new Hashtable();
                    inst.UseNewContext = true;
                    // Uninstall runs first in both modes, so an install replaces any existing
                    // registration. When undo is set, the filters below do not match and a failure
                    // goes to the outer catch.
                    try
                    {
                        // When nothing is installed yet, this throws one of the caught exception
                        // types, and that is ignored before an install.
                        inst.Uninstall(state);
                    }
                    catch (InstallException) when (!undo)
                    {

                    }
                    catch (ArgumentException) when (!undo)
                    {

                    }
                    // Install and commit run only when undo is false. On a failure a rollback is
                    // attempted, its own errors are ignored, and the original exception is
                    // rethrown to the outer catch.
                    try
                    {
                        if (!undo)
                        {
                            inst.Install(state);
                            inst.Commit(state);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat("Error on {0}. {1}", undo ? "uninstalling" : "installing", e);
                        try
                        {
                            inst.Rollback(state);
                        }
                        catch
                        {
                        }
                        throw;
                    }
                }
            }
            catch (Exception ecatch)
            {
                // Every failure ends here and is only logged, so Install returns normally and Main
                // then exits.
                Logger.Error("Error in Install method", ecatch);
            }
        }
    }
}

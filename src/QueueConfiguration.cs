/*
 * Starts a DreamHost web host and registers either the queue service or the job processor service
 * on it. The port comes from the app setting PowerboostClusterHeadNodePort, overridden by
 * local-queue-port in the machine-wide shared settings file. The XML host config is rewritten when
 * its http-port differs. If the port is busy, up to ten higher ports are tried, with a firewall
 * rule added before each attempt. A fallback port found this way is written back to the host
 * config, to the app's .exe.config and, when it holds a numeric local-queue-port, to the shared
 * settings file. The host is kept in a static field that Dispose releases.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using Daldarix.Cloud.Common;
using Daldarix.Cloud.Common.Properties;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.PathSettings;
using Daldarix.Common.Base.Process;
using Daldarix.QueueServer.Common;
using MindTouch.Dream;
using MindTouch.Xml;

namespace Daldarix.Queue.Server
{
    internal class QueueConfiguration : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The loop runs MAX_PORT_SCANS + 1 times, so with 10 the ports configuredPort through
        /// configuredPort + 10 are tried.
        /// </summary>
        private const int MAX_PORT_SCANS = 10;        
        /// <summary>
        /// Static, so it is shared by every instance, and Dispose on any instance releases it.
        /// </summary>
        private static DreamHost host;
        private static bool launchJobProcessor;

        private QueueServerProductSettings productSettings;
        private const string MACHINE_SETTINGS_FILENAME = "MachineSharedSettings.xml";

        private static PromptForAdminProcessLauncher _processLauncher;
        public static PromptForAdminProcessLauncher ProcessLauncher
        {
            get
            {
                return _processLauncher ?? (_processLauncher = new PromptForAdminProcessLauncher());
            }
        }

        public void Configure(String mode, bool runJobProcessor, bool isLocalQueue, QueueServerProductSettings productSettings)
        {
            // Static, so the latest Configure call decides the config file and service for the
            // whole process.
            launchJobProcessor = runJobProcessor;
            this.productSettings = productSettings;
            ConfigureEndpoint(mode.ToLowerInvariant(), isLocalQueue);            
        }

        private void ConfigureEndpoint(string runMode, bool isLocalQueue)
        {
            String displayName = launchJobProcessor ? "Job Processor" : "Queue";
            Logger.InfoFormat("ConfigureEndPoint() display name: {0}, run mode: {1}, local? {2}", displayName, runMode, isLocalQueue.ToString());
            try
            {                
                string configFileName = launchJobProcessor ? "JobProcessorConfig.xml" : "QueueServerConfig.xml";
                string configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), configFileName);  
                XDoc config = XDocFactory.LoadFrom(configFilePath, MimeType.XML);                
                Logger.InfoFormat("Loading config file: {0}", configFilePath);
                int configuredPort = Daldarix.Cloud.Common.Properties.Settings.Default.PowerboostClusterHeadNodePort;
                // dreamPort is 0 when http-port is missing or not an integer, so it then differs
                // from any nonzero configuredPort and the file is rewritten.
                int dreamPort = config["http-port"].AsInt.HasValue ? config["http-port"].AsInt.Value : 0; 
                Logger.InfoFormat("DreamPort from Default config file is {0}", dreamPort);

                //check for shared settings file which would have port number from installer
                String fileName = Path.Combine(FolderPaths.ProgramDataViz ,MACHINE_SETTINGS_FILENAME);
                Logger.InfoFormat("Loading Sharedsetting config file: {0}", fileName);

                //default value
                XDoc machinesetting = new XDoc("MachineSetting");

                // When the shared file is missing, machinesetting stays an empty MachineSetting
                // element, so the later write-back of local-queue-port is skipped.
                if (File.Exists(fileName))
                {
                    using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        machinesetting = XDocFactory.From(stream, MimeType.XML);
                    }
                    int sharedPort;
                    // A missing or non-numeric local-queue-port keeps the app setting value.
                    if (Int32.TryParse(machinesetting["local-queue-port"].AsInnerText, out sharedPort))
                    {
                        configuredPort = sharedPort;
                        Logger.InfoFormat("ConfiguredPort from SharedSettingsFile file is {0}", configuredPort);
                    }
                }

                //If Port from default config file is different from shared setting file then write to config file and use the port number from shared setting file
                if (configuredPort != dreamPort)
                {
                    Logger.InfoFormat("Configured port from SharedSettingFile is {0}", configuredPort);
                    // For example, app setting 8081, config http-port 8080 and no shared file give
                    // configuredPort 8081, so the config file is rewritten to 8081 before
                    // scanning.
                    dreamPort = configuredPort;
                    Logger.InfoFormat("Writing to Dream config file: path {0} port {1}", configFilePath, configuredPort);
                    WritePortToDreamConfigFile(config, configFilePath, configuredPort);                    
                }

                int usePort = configuredPort;
                Logger.InfoFormat("CurrentPort set to {0}. Starting port scans...", usePort);
                // An HttpListenerException moves the loop to the next port. Any other exception
                // leaves the loop for the outer catch.
                for (int i = 0; i <= MAX_PORT_SCANS; i++)
                {
                    Logger.InfoFormat("Port scan iteration {0}", i + 1);
                    try
                    {                        
                        Logger.InfoFormat("Calling DreamHost constructor with param\n{0}", config);                           
                        // The rule is named ProductVersionUtil.ServicePrefix plus ".Queue.Server"
                        // and allows inbound TCP on usePort, so a scan that retries adds one rule
                        // per tried port.
                        AuthorizeApplicationForFirewall(ProductVersionUtil.ServicePrefix + ".Queue.Server", "TCP", usePort.ToString());
                        host = new DreamHost(config);                       
                        Logger.InfoFormat("Created new DreamHost at port {0}", usePort);
                        // True only after at least one failed attempt, meaning a fallback port is
                        // in use and is persisted so that later starts begin from it.
                        if (usePort > configuredPort)
                        {
                            WritePortToDreamConfigFile(config, configFilePath, usePort);                         
                            Logger.InfoFormat("Wrote to port path {0} port {1}", configFilePath, usePort);
                            // configuredPort is reused as the out variable here. The shared file
                            // is rewritten only when it already has a numeric local-queue-port,
                            // which also means it existed and was loaded.
                            if (Int32.TryParse((machinesetting["local-queue-port"].AsInnerText), out configuredPort))
                            {
                                //local-queue-port exists in xml
                                machinesetting["local-queue-port"].ReplaceValue(usePort);
                                using (FileStream wstream = new FileStream(fileName, FileMode.Truncate, FileAccess.Write))
                                {
                                    machinesetting.WriteTo(wstream);
                                  
                                }
                            }                            
                            // Throws if the .exe.config or its setting is missing. That is not an
                            // HttpListenerException, so it ends Configure through the outer catch.
                            WritePortToAppConfigFile(usePort);
                            Logger.InfoFormat("Wrote to config file with port {0}", usePort);
                        }
                        break; //exit if nothing went wrong
                    }
                    catch (HttpListenerException httpE)
                    {
                        Logger.InfoFormat("Exception in DreamPort creation block: {0}", httpE.ToString());
                        //port is probably taken...stall out if we just can't find anything
                        if (i >= MAX_PORT_SCANS)
                        {
                            // On the last pass i equals MAX_PORT_SCANS. For example, starting at
                            // 8081, the message reports the range 8081-8091.
                            throw new ApplicationException(string.Format("Failed to start dream host on port range {0}-{1}.  Maximum attempts reached.", dreamPort, usePort), httpE);
                        }
                        ++usePort;
                        // The next DreamHost is built from config, so http-port is updated in
                        // memory. The file on disk changes only after a success at a higher port.
                        config["http-port"].ReplaceValue(usePort);                     
                    }
                }

                Logger.InfoFormat("LocalOnly = {0}", isLocalQueue);
                XDoc productSettingsConfig = QueueProductSettingsParser.WrapQueueProductSettings(productSettings);                

                if (launchJobProcessor)
                {                    
                    // Posts the service config to the host's services path, with path JobProcessor
                    // or Queue, mode "console" or "service", and isLocalQueue as "True" or
                    // "False".
                    host.Self.At("services").Post(
                        new XDoc("config")
                            .Elem("class", typeof(JobProcessorService).FullName)
                            .Elem("path", "JobProcessor")
                            .Elem("mode", runMode)
                            .Elem("productSettings", productSettingsConfig) //Contains all Product Settings the Job Processor will need
                            .Elem("isLocalQueue", isLocalQueue.ToString())); //Gets the Job Processor Service the ability to check its queue
                }
                else
                {
                    host.Self.At("services").Post(
                        new XDoc("config")
                            .Elem("class", typeof(QueueService).FullName)
                            .Elem("path", "Queue")
                            .Elem("mode", runMode)                            
                            .Elem("productSettings", productSettingsConfig) //Contains all Product Settings the Queue Server will need
                            .Elem("isLocalQueue", isLocalQueue.ToString()));
                    Logger.Info("Started Host");
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged as fatal and rethrown to the caller. If the error came
                // after the loop, host may already have been created.
                Logger.Fatal(string.Format("There was an error starting the {0} Server {1}.", displayName, ex.Message));
                throw;
            }               
        }

        private static void AuthorizeApplicationForFirewall(string applicationName, string protocol, string portString)
        {
            // netsh is taken from the Windows system folder, not from PATH.
            string netshExeName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                        
            string commandLine = String.Format("advfirewall firewall add rule name={0} protocol={1} dir=in localport={2} action=allow", applicationName, protocol, portString);

            ProcessLauncher.RunProcess(netshExeName, commandLine, true);       
        }

        private void WritePortToAppConfigFile(Int32 port)
        {
            // The file is read from the assembly's folder, not the working directory.
            String appConfigFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), productSettings.ExeName + ".exe.config");
             //Get and modify app config XML
            if (!File.Exists(appConfigFile))
            {
                throw new ApplicationException(String.Format("Unable to find configuration file : {0}", appConfigFile));
            }
            XDocument xml = XDocument.Load(appConfigFile);
            // Takes the value child of the first setting element whose first attribute's value is
            // PowerboostClusterHeadNodePort.
            XElement elt = xml.Descendants("setting").Where(s => s.FirstAttribute.Value.Equals("PowerboostClusterHeadNodePort")).Select(s => s.Element("value")).FirstOrDefault();
            if (elt == null)
            {
                throw new System.Configuration.ConfigurationErrorsException(String.Format("Unable to parse {0} file", appConfigFile));
            }
            elt.Value = port.ToString();
            xml.Save(appConfigFile);
        }

        private void WritePortToDreamConfigFile(XDoc config, string configPath, Int32 port )
        {
            try
            {
                // Both values change in memory before the write, so the running config keeps the
                // new port even if the write fails.
                config["http-port"].ReplaceValue(port);
                // queue-endpoint follows the port. For example, port 8082 puts 8082 into the
                // localhost Queue endpoint.
                config["queue-endpoint"].ReplaceValue(String.Format( "http://localhost:{0}/Queue", port));
                Logger.InfoFormat("replacing DreamHost Config port to {0}", port);
                
                // Truncate overwrites the existing file and fails if it does not exist.
                using (FileStream stream = new FileStream(configPath, FileMode.Truncate, FileAccess.Write))
                {
                    config.WriteTo(stream);
                }
            }
            catch (Exception ex)
            {
                // Write failures are only logged as warnings, so start-up continues with the
                // in-memory values.
                Logger.WarnFormat("failed to update dream config file: {0}", ex);
            }
        }
          
        public void Dispose()
        {
            // The guard and reset make repeated calls, such as the second one on Main's console
            // path, dispose the host only once.
            if (host != null)
            {
                host.Dispose();
                host = null;
            }
        }
    }
}

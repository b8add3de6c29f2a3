/*
 * Windows service wrapper around the queue host. Main calls Init with the job processor and local
 * flags before ServiceBase.Run, then OnStart builds a QueueConfiguration in service mode from
 * them. OnStop disposes that configuration on a worker thread. The configuration is held in a
 * static field, and a process-wide unhandled-exception logger is attached on configure and removed
 * on dispose.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using Daldarix.Common.Base.Diagnostics;

namespace Daldarix.Queue.Server
{
    internal class QueueHostService : ServiceBase
    {
        private static QueueConfiguration queueConfig;
        private bool runJobProcessor;
        /// <summary>
        /// Stays true when Init is not called.
        /// </summary>
        private bool isLocalQueue = true;
        private System.ComponentModel.IContainer components;

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static ILog log = LogManager.GetLogger();

        public QueueHostService()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Errors are logged and rethrown, so the service fails to start when no host came up.
        /// </summary>
        protected override void OnStart(String[] args)
        {
            Logger.Info("QueueHosstService.OnStart()");
            try
            {
                ConfigureQueue();
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat( "Exception thrown for ConfigureQueue: {0}", ex.ToString() );
                throw;
            }
        }
        
        /// <summary>
        /// Disposal runs on a worker thread, and OnStop waits for the host to close.
        /// </summary>
        protected override void OnStop()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += DisposeQueue;
            worker.RunWorkerAsync();
            System.Threading.SpinWait.SpinUntil(() => !worker.IsBusy);
            
        }

        public void Init(bool runJobProcessor, bool isLocalQueue)
        {
            this.runJobProcessor = runJobProcessor;
            this.isLocalQueue = isLocalQueue;       
        }

        public void ConfigureQueue()
        {
            // Passes the flags stored by Init, so the override message below never appears on this
            // path.
            ConfigureQueue(runJobProcessor, isLocalQueue);
        }

        public void ConfigureQueue(bool runJobProcessor, bool isLocalQueue)
        {
            log.InfoFormat("Configuring queue from service. jobProcessor : {0} isLocal : {1}", runJobProcessor, isLocalQueue);
            if (this.isLocalQueue != isLocalQueue)
            {
                log.InfoFormat("Overriding local Queue status from {0} to {1}", this.isLocalQueue, isLocalQueue);
            }
            this.runJobProcessor = runJobProcessor;
            this.isLocalQueue = isLocalQueue;
            // Each call adds the handler again and each DisposeQueue removes one, so on the normal
            // start and stop path they pair one to one.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            queueConfig = new QueueConfiguration();
            // Uses a new settings object, separate from the one Main creates.
            queueConfig.Configure("service", runJobProcessor, this.isLocalQueue, new QueueServerProductSettings());

            log.Info("End of ConfigureQueue");
        }

        void DisposeQueue(object sender, DoWorkEventArgs e)
        {
            // The null check and reset keep a repeated stop from disposing twice.
            if (queueConfig != null)
            {
                queueConfig.Dispose();
                queueConfig = null;
            }
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomainUnhandledException;            
        }
        
        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // When ExceptionObject is not an Exception, the as-cast yields null, so only the
            // message is logged.
            log.Fatal("An Unhandled Exception has occured", e.ExceptionObject as Exception);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            // 
            // QueueHostService
            // 
     
            this.ServiceName = "QueueHostService";
        }
    }
}

/*
 * Service installer found through RunInstaller that registers the service under
 * ServicesUtility.QUEUE_SERVICE_NAME with automatic, delayed start. Its display name and
 * description are both the publisher product version name followed by "Queue Server".
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.PathSettings;
using Daldarix.Common.Base.Services;

namespace Daldarix.Queue.Server
{
    [RunInstaller(true)]
    public sealed class QueueHostInstaller : ServiceInstaller
    {
        private const String QueueServerString = @"Queue Server";

        public QueueHostInstaller()
        {
            InitializeComponent();
            Description = ProductVersionUtil.PublisherProductVersionName + " " + QueueServerString;
            DisplayName = ProductVersionUtil.PublisherProductVersionName + " " + QueueServerString;
            ServiceName = ServicesUtility.QUEUE_SERVICE_NAME;            
            StartType = ServiceStartMode.Automatic;            
        }

        private void InitializeComponent()
        {
            DelayedAutoStart = true;
        }    
    }
}

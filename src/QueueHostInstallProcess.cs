/*
 * Service process installer that AssemblyInstaller picks up through RunInstaller, making the
 * installed service run under the LocalSystem account. Its components container exists only to be
 * disposed with the installer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Daldarix.Queue.Server
{
    [RunInstaller(true)]
    public class QueueHostInstallProcess : ServiceProcessInstaller
    {        
        private System.ComponentModel.IContainer components;        

        public QueueHostInstallProcess()
        {
            InitializeComponent();
            Account = ServiceAccount.LocalSystem;            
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
        }        
    }
}

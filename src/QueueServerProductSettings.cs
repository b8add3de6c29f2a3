/*
 * Product settings for the queue server, passed into QueueConfiguration and serialized into the
 * hosted service's config. The license is set only through SetAcquiredLicense. ExeName is the name
 * of the assembly holding this class, which QueueConfiguration uses to find the .exe.config to
 * update.
 */
using System.Collections.Generic;
using System.Reflection;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Interfaces.Licensing;
using Daldarix.Common.Interfaces.System;

namespace Daldarix.Queue.Server
{    
    public class QueueServerProductSettings : IProductSettings
    {
        public ILicense License
        {
            get;
            private set;
        }

        public void SetAcquiredLicense(ILicense acquiredLicense)
        {
            License = acquiredLicense;

            // A null license clears License but leaves InTrialMode at its previous value.
            if (License != null)
            {
                InTrialMode = License.IsTrialLicense;
            }
        }
        public string PublisherName
        {
            get { return ProductVersionUtil.PublisherName; }
        }

        public string ProductName
        {
            get { return "QueueServer"; }
        }

        public string ProductFlavour
        {
            get { return string.Empty; }
        }

        public List<IProductSettings> RelatedProducts
        {
            // Returns a new empty list on each read, so changes made to it are not kept.
            get { return new List<IProductSettings>(); }
        }

        public bool InTrialMode
        {
            get ;
            private set;
        }

        public string ExeName
        {
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }
    }
}

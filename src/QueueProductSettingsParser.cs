using Daldarix.Common.Interfaces.System;
using MindTouch.Xml;

namespace Daldarix.QueueServer.Common
{
    public static class QueueProductSettingsParser
    {
        /// <summary>
        /// Puts the product settings, and those of each related product, in a document that is
        /// handed to the services.
        /// </summary>
        public static XDoc WrapQueueProductSettings(IProductSettings productSettings)
        {
            XDoc settings = new XDoc("settings")
                .Elem("publisher-name", productSettings.PublisherName)
                .Elem("product-name", productSettings.ProductName)
                .Elem("product-flavour", productSettings.ProductFlavour)
                .Elem("in-trial-mode", productSettings.InTrialMode.ToString())
                .Elem("exe-name", productSettings.ExeName);
            foreach (IProductSettings relatedProduct in productSettings.RelatedProducts)
            {
                settings.Elem("related-product", WrapQueueProductSettings(relatedProduct));
            }
            return settings;
        }
    }
}

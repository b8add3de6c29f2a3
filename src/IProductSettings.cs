/*
 * Describes a product's names, executable and trial mode. RelatedProducts nests more settings of
 * the same shape, which QueueProductSettingsParser wraps recursively.
 */
using System.Collections.Generic;

namespace Daldarix.Common.Interfaces.System
{
    public interface IProductSettings
    {
        string PublisherName { get; }
        string ProductName { get; }
        string ProductFlavour { get; }
        bool InTrialMode { get; }
        string ExeName { get; }
        List<IProductSettings> RelatedProducts { get; }
    }
}

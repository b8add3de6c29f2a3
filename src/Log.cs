using log4net.Core;

namespace Daldarix.Common.Base.Diagnostics
{
    /// <summary>
    /// log4net's own logger implementation, under the product's ILog.
    /// </summary>
    internal class Log : LogImpl, ILog
    {
        public Log(ILogger logger) : base(logger)
        {
        }
    }
}

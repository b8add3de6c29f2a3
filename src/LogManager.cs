using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net.Config;

namespace Daldarix.Common.Base.Diagnostics
{
    /// <summary>
    /// Hands out loggers. log4net is configured once, from the application's config file.
    /// </summary>
    public static class LogManager
    {
        static LogManager()
        {
            XmlConfigurator.Configure();
        }

        public static ILog GetLogger(Type type)
        {
            return new Log(log4net.LogManager.GetLogger(type).Logger);
        }

        /// <summary>
        /// Names the logger after the type whose code calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetLogger()
        {
            return GetLogger(new StackFrame(1).GetMethod().DeclaringType);
        }
    }
}

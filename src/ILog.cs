namespace Daldarix.Common.Base.Diagnostics
{
    /// <summary>
    /// The product's logger. Its calls are log4net's, so it hands on to log4net.
    /// </summary>
    public interface ILog : log4net.ILog
    {
    }
}

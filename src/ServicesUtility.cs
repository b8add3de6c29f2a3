namespace Daldarix.Common.Base.Services
{
    public static class ServicesUtility
    {
        /// <summary>
        /// The name QueueHostService gives itself.
        /// </summary>
        public const string QUEUE_SERVICE_NAME = "QueueHostService";
    }
}

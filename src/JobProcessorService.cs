using MindTouch.Dream;

namespace Daldarix.QueueServer.Common
{
    /// <summary>
    /// The Job Processor service the host mounts at /JobProcessor.
    /// </summary>
    public class JobProcessorService : DreamService
    {
    }
}

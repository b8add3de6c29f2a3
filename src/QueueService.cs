using MindTouch.Dream;

namespace Daldarix.QueueServer.Common
{
    /// <summary>
    /// The Queue service the host mounts at /Queue.
    /// </summary>
    public class QueueService : DreamService
    {
    }
}

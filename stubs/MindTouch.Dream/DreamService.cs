// Stands in for the MindTouch Dream library's service base: a mounted service keeps its config.
using MindTouch.Xml;

namespace MindTouch.Dream
{
    public abstract class DreamService
    {
        public XDoc Config { get; internal set; }
    }
}

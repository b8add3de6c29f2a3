// Stands in for the MindTouch Dream library's document loader.
using System.IO;
using System.Xml.Linq;
using MindTouch.Dream;

namespace MindTouch.Xml
{
    public static class XDocFactory
    {
        public static XDoc LoadFrom(string path, MimeType mime)
        {
            return new XDoc(XElement.Load(path));
        }

        public static XDoc From(Stream stream, MimeType mime)
        {
            return new XDoc(XElement.Load(stream));
        }
    }
}

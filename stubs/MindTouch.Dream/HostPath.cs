// Stands in for the MindTouch Dream library's address of a host resource: only posting a
// service config to "services", which mounts that service, is supported.
using System;
using MindTouch.Xml;

namespace MindTouch.Dream
{
    public class HostPath
    {
        private readonly DreamHost host;
        private readonly string path;

        internal HostPath(DreamHost host, string path)
        {
            this.host = host;
            this.path = path;
        }

        public HostPath At(string segment)
        {
            return new HostPath(host, path + "/" + segment);
        }

        public void Post(XDoc doc)
        {
            if (path != "/services")
            {
                throw new NotSupportedException("Only /services takes a post: " + path);
            }
            host.Mount(doc);
        }
    }
}

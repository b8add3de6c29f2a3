// Stands in for the MindTouch Dream library's host: it listens on the config's http-port and
// answers GET /<path> of each mounted service with the config that service was mounted with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MindTouch.Xml;

namespace MindTouch.Dream
{
    public class DreamHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, DreamService> services = new Dictionary<string, DreamService>();

        public DreamHost(XDoc config)
        {
            listener.Prefixes.Add(string.Format("http://*:{0}/", config["http-port"].AsInt));
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                // Another process holds the port: report it as the listener does for this one.
                listener.Close();
                throw new HttpListenerException(e.ErrorCode, e.Message);
            }
            Self = new HostPath(this, string.Empty);
            listener.BeginGetContext(Answer, null);
        }

        public HostPath Self { get; private set; }

        internal void Mount(XDoc config)
        {
            string className = config["class"].AsInnerText;
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).First(t => t != null);
            DreamService service = (DreamService)Activator.CreateInstance(type);
            service.Config = config;
            lock (services)
            {
                services[config["path"].AsInnerText] = service;
            }
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Answer, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return; // the host was disposed
            }
            DreamService service = null;
            lock (services)
            {
                if (context.Request.HttpMethod == "GET")
                {
                    services.TryGetValue(context.Request.Url.AbsolutePath.Trim('/'), out service);
                }
            }
            // In this stub, every GET on a mounted path gets back that service's mount config, and
            // any other request gets a 404. The library's host instead hands requests to the
            // service's own feature handlers.
            byte[] body = Encoding.UTF8.GetBytes(service == null ? "Not Found" : service.Config.ToString());
            context.Response.StatusCode = service == null ? 404 : 200;
            context.Response.ContentType = service == null ? "text/plain" : MimeType.XML.ToString();
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (listener.IsListening)
            {
                listener.Close();
            }
        }
    }
}

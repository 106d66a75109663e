// Stand-in for the maker's licence-checked cloud update service, which cannot be had here. It
// answers every request with 403 Forbidden, so the updater's cloud checks always end in a refusal.
using System;
using System.Net;
using System.Threading;

namespace Calnenia.CloudService
{
    public class CloudService : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();

        /// <summary>
        /// Starts refusing requests under the prefix, e.g. http://127.0.0.1:9200/.
        /// </summary>
        public CloudService(string prefix)
        {
            _Listener.Prefixes.Add(prefix);
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (_Listener.IsListening)
                {
                    var context = _Listener.GetContext();
                    Console.WriteLine($"Refused {context.Request.HttpMethod} {context.Request.Url}");
                    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    context.Response.Close();
                }
            }
            catch (Exception) when (!_Listener.IsListening)
            {
            }
        }

        public void Dispose()
        {
            _Listener.Close();
        }

        static void Main(string[] args)
        {
            using (new CloudService(args.Length > 0 ? args[0] : "http://127.0.0.1:9200/"))
            {
                Console.WriteLine("Cloud service stand-in refusing every request; press Ctrl+C to stop.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

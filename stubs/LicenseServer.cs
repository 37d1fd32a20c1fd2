// Stand-in for the licence server, which can't be had here. It listens on the loopback prefix that
// it is given and answers every POST with a refusal (success false, status "invalid"): it never
// accepts a key. The tests link this file; to run it alone under Mono:
//   mcs -out:/tmp/LicenseServer.exe stubs/LicenseServer.cs && mono /tmp/LicenseServer.exe http://127.0.0.1:8080/
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        public const string RefusalMessage = "كود الاشتراك غير صالح: خادم التراخيص البديل يرفض كل الأكواد.";

        private static readonly byte[] RefusalJson = Encoding.UTF8.GetBytes(
            "{\"success\":false,\"status\":\"invalid\",\"message\":\"" + RefusalMessage + "\"}");

        private readonly HttpListener _listener = new HttpListener();

        public LicenseServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe http://127.0.0.1:PORT/");
                Environment.Exit(2);
            }
            new LicenseServer(args[0]);
            Console.WriteLine("Licence-server stand-in on " + args[0] + ": it refuses every key. Ctrl+C ends it.");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return; // closed by Dispose
                }

                using (HttpListenerResponse response = context.Response)
                {
                    if (context.Request.HttpMethod != "POST")
                    {
                        response.StatusCode = 405;
                        continue;
                    }
                    new StreamReader(context.Request.InputStream).ReadToEnd();
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = RefusalJson.Length;
                    response.OutputStream.Write(RefusalJson, 0, RefusalJson.Length);
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

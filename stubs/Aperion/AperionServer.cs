// STAND-IN for the Aperion ESL web API, not the real service: an HttpListener on 127.0.0.1 that answers HEAD with 200,
// and a POST to /<customerStoreCode>/<storeCode> with the right client-id and client-secret headers with
// {storeCode, itemCount} counted from the request's items, printing each item it got. Wrong credentials get 401,
// another store path 404, both with a {timestamp, errorCode, message} body.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AperionStub
{
    public class AperionServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string clientId;
        readonly string clientSecret;
        readonly string storePath;

        /// <summary>The request bodies of the accepted POSTs, in order.</summary>
        public List<JObject> Received { get; } = new List<JObject>();

        /// <param name="prefix">e.g. http://127.0.0.1:5080/</param>
        /// <param name="storePath">customerStoreCode/storeCode</param>
        public AperionServer(string prefix, string clientId, string clientSecret, string storePath)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.storePath = "/" + storePath;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                var request = context.Request;
                var response = context.Response;
                object answer = null;
                if (request.HttpMethod == "POST")
                {
                    if (request.Headers["client-id"] != clientId || request.Headers["client-secret"] != clientSecret)
                    {
                        response.StatusCode = 401;
                        answer = Fail("UNAUTHORIZED", "invalid client-id or client-secret");
                    }
                    else if (request.Url.AbsolutePath != storePath)
                    {
                        response.StatusCode = 404;
                        answer = Fail("STORE_NOT_FOUND", "unknown store " + request.Url.AbsolutePath);
                    }
                    else
                    {
                        var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                        var items = (JArray)body["items"];
                        Console.WriteLine($"batch {body["batchNo"]} for {body["customerStoreCode"]}/{body["storeCode"]}: {items.Count} items");
                        foreach (var item in items) Console.WriteLine("  " + item.ToString(Formatting.None));
                        lock (Received) Received.Add(body);
                        answer = new { storeCode = body["storeCode"], itemCount = items.Count };
                    }
                }
                if (answer != null)
                {
                    var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(data);
                }
                response.Close();
            }
        }

        static object Fail(string errorCode, string message)
        {
            Console.WriteLine($"refused: {errorCode} {message}");
            return new { timestamp = DateTime.UtcNow.ToString("o"), errorCode, message };
        }
    }
}

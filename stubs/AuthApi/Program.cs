// Stand-in for the token web API at http://localhost:8888/api/Auth/authenticate (a sign-in service, not rebuilt):
// answers a posted Reservation with a JSON object whose last property is a token made from it.
//   mono AuthApi.exe [prefix...]     (default http://127.0.0.1:8888/ and http://localhost:8888/, the name the caller uses)
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using APIControllers.Models;
using Newtonsoft.Json;

namespace APIControllers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            foreach (var prefix in args.Length > 0 ? args : new[] { "http://127.0.0.1:8888/", "http://localhost:8888/" })
                listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("AuthApi listening on " + string.Join(" ", listener.Prefixes));
            // A key of this run: tokens are signed with it, so each run hands out its own tokens.
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            while (true)
            {
                var ctx = listener.GetContext();
                try { Answer(ctx, key); }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Answer(HttpListenerContext ctx, byte[] key)
        {
            var req = ctx.Request;
            Console.WriteLine(req.HttpMethod + " " + req.Url.AbsolutePath);
            if (!req.Url.AbsolutePath.Equals("/api/Auth/authenticate", StringComparison.OrdinalIgnoreCase))
            {
                Send(ctx, 404, new { message = "No resource at " + req.Url.AbsolutePath });
                return;
            }
            if (req.HttpMethod != "POST")
            {
                Send(ctx, 405, new { message = "POST a reservation" });
                return;
            }
            Reservation r;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                try { r = JsonConvert.DeserializeObject<Reservation>(reader.ReadToEnd()); }
                catch (JsonException ex) { Send(ctx, 400, new { message = ex.Message }); return; }
            }
            if (r == null || string.IsNullOrEmpty(r.Name) || string.IsNullOrEmpty(r.StartLocation))
            {
                Send(ctx, 400, new { message = "Id, Name and StartLocation (the client secret) are required" });
                return;
            }
            var expires = DateTime.UtcNow.AddHours(1);
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { r.Id, r.Name, exp = expires })));
            string signature;
            using (var hmac = new HMACSHA256(key))
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload + "." + r.StartLocation)));
            Send(ctx, 200, new { id = r.Id, userName = r.Name, expires, token = payload + "." + signature });
        }

        private static void Send(HttpListenerContext ctx, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}

// Stand-in of the licence server, on 127.0.0.1 only (see README). The licence check stays in
// force: every POST to /license-api/setup is refused with 403 {"reason":"bad_code"}, whatever the
// code. Each request body it receives is printed.
using System;
using System.IO;
using System.Net;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/license-api/");
        http.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/license-api/");
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + r.ReadToEnd());
            bool setup = c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/license-api/setup";
            byte[] body = Encoding.UTF8.GetBytes(setup ? "{\"reason\":\"bad_code\"}" : "{\"reason\":\"not_found\"}");
            c.Response.StatusCode = setup ? 403 : 404;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}

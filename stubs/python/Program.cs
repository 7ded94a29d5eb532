// Stand-in for the Python runtime and the local web app that the launcher downloads in xlib.zip and
// starts as: python.exe "<folder>/xlib/app/main.py" --port=16155 --ver=V
// It refuses to start without the script file, then serves on localhost at that port:
//   /api/survival/status/?zensalio_id=ID  JSON naming the launcher it serves (the first ID that asked) and its version
//   /index.html                           a small page with its version
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace zensalio.stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string script = args.FirstOrDefault(a => !a.StartsWith("--"));
            string port = Option(args, "--port", "16155");
            string ver = Option(args, "--ver", "");
            if (script == null || !File.Exists(script))
            {
                Console.Error.WriteLine($"python: can't open file '{script}': No such file or directory");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            string served = null;
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body, type = "application/json";
                int status = 200;
                if (context.Request.Url.AbsolutePath == "/api/survival/status/")
                {
                    served ??= context.Request.QueryString["zensalio_id"];
                    body = $"{{\"zensalio_id\": \"{served}\", \"version\": \"{ver}\"}}";
                }
                else if (context.Request.Url.AbsolutePath == "/index.html")
                {
                    type = "text/html; charset=utf-8";
                    body = $"<!DOCTYPE html><html><head><title>zensalio {ver}</title></head><body><h1>zensalio app {ver}</h1></body></html>";
                }
                else
                {
                    status = 404;
                    body = "{\"error\": \"not found\"}";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Option(string[] args, string name, string fallback)
        {
            string arg = args.FirstOrDefault(a => a.StartsWith(name + "="));
            return arg == null ? fallback : arg.Substring(name.Length + 1);
        }
    }
}

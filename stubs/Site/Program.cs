// Stand-in for the tool site that SysI reads (no machine here reaches it):
// serves one folder on 127.0.0.1. GET / lists the folder's entries as
// <A HREF="/NAME">NAME</A>, GET /NAME answers that file, anything else 404.
// Usage: mono Site.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Site
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string folder = args[0];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " at http://127.0.0.1:" + args[1] + "/");
            while (true)
            {
                var context = listener.GetContext();
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                string path = Path.Combine(folder, name);
                byte[] body;
                if (name == "")
                {
                    var html = new StringBuilder("<html><body><pre>\r\n");
                    foreach (var entry in Directory.GetFileSystemEntries(folder))
                    {
                        string entryName = Path.GetFileName(entry);
                        html.Append("<A HREF=\"/" + entryName + "\">" + entryName + "</A><br>\r\n");
                    }
                    body = Encoding.UTF8.GetBytes(html.Append("</pre></body></html>").ToString());
                    context.Response.ContentType = "text/html";
                }
                else if (!name.Contains("/") && File.Exists(path))
                {
                    body = File.ReadAllBytes(path);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("Not found");
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}

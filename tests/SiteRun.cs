/*
 * Starts the stub site on a free loopback port and runs SysI.exe under mono in a work folder of
 * its own, returning what it printed. url must be set before the site starts, since Mono puts it
 * into every child's environment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SysI.Tests
{
    // Serves a folder through the stand-in site of stubs/ and runs the built SysI.exe against it, as its user does.
    public sealed class SiteRun : IDisposable
    {
        public readonly string SiteFolder = Directory.CreateTempSubdirectory("site").FullName;
        public readonly string WorkFolder = Directory.CreateTempSubdirectory("work").FullName;
        private readonly Process site;
        private readonly string url;

        public SiteRun()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, which is then released and given to the
            // site.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            url = "http://127.0.0.1:" + port + "/";
            site = Mono("Site.exe", $"\"{SiteFolder}\" {port}", SiteFolder);
            // Site prints its line only once it is listening, so waiting for that line keeps the
            // first request from coming too early.
            site.StandardOutput.ReadLine();
        }

        public string Run(params string[] args)
        {
            using var process = Mono("SysI.exe", string.Join(" ", args), WorkFolder);
            // Reading the output before WaitForExit keeps a full pipe from blocking the child, and
            // the timeout fails a hung run instead of hanging the test.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(output.Wait(30000), "SysI.exe did not finish");
            process.WaitForExit();
            return output.Result.Replace("\r", "");
        }

        private Process Mono(string exe, string args, string folder)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, exe)}\" {args}")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            info.Environment["SYSI_URL"] = url;
            return Process.Start(info);
        }

        public void Dispose()
        {
            // The site loops forever, so it has to be killed.
            site.Kill();
            site.Dispose();
            Directory.Delete(SiteFolder, true);
            Directory.Delete(WorkFolder, true);
        }
    }
}

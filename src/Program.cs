/*
 * Lists, downloads and runs files from a web directory listing, saving each file under its own
 * name in the current working directory. Options turns the command line into one of three modes,
 * and Main sends each mode to its own method: help prints the file names parsed from the listing
 * page, "*" downloads every linked file, and anything else downloads one named tool when needed
 * and then starts it. Each web request uses a new WebClient that goes through the default proxy
 * with the default credentials.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace SysI
{
    internal class Program
    {
        /// <summary>
        /// File names are appended directly to this base, so an override set through SYSI_URL needs
        /// a trailing slash.
        /// </summary>
        private static readonly string SiteUrl = Environment.GetEnvironmentVariable("SYSI_URL") ?? "https://live.sysinternals.com/";

        private static void Main(string[] args)
        {
            var options = new Options(args);
            if (options.help)
            {
                ShowTools(SiteUrl, options.terse);
            }
            else if (options.allFiles)
            {
                GetAllTools(SiteUrl, options.forceDownload);
            }
            else
            {
                GetAndExecuteTool(options.tool, options.newArgs, options.forceDownload);
            }
        }

        /// <summary>
        /// Appends ".exe" when the name has none of the listed extensions, checked
        /// case-insensitively; for example "procexp" becomes "procexp.exe" and "Readme.TXT" is
        /// kept. It downloads only when the file is missing or a download is forced, then starts
        /// the file without waiting for it to finish.
        /// </summary>
        private static void GetAndExecuteTool(string fileName, string newArgs, bool forceDownload)
        {
            if (!fileName.EndsWith(".exe", ".txt", ".sys", ".chm", ".scr", ".hlp", ".cnt", ".url", ".html"))
                fileName += ".exe";
            // The relative name is checked against the current directory, which is also where
            // DownloadFile saves the file.
            if (forceDownload || !File.Exists(fileName))
            {
                using (var client = new WebClient())
                {
                    client.Proxy = WebRequest.DefaultWebProxy;
                    client.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    try
                    {
                        client.DownloadFile(SiteUrl + fileName, fileName);
                    }
                    catch (WebException ex)
                    {
                        Console.WriteLine("WebException: " + ex.Message);
                        // Returning here means nothing is started after a failed download, even if
                        // an older copy of the file exists.
                        return;
                    }
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.WriteLine("(Tool is already downloaded.)");
                Console.WriteLine("To force re-download, add a '!' to the end of the tool name.");
                Console.WriteLine("e.g. 'sysI " + fileName + "!'");
                Console.ResetColor();
            }
            using (var process = new Process())
            {
                process.EnableRaisingEvents = false;

                // Resolving against the current directory runs the copy that was just checked or
                // saved.
                process.StartInfo.FileName = Path.GetFullPath(fileName);
                process.StartInfo.Arguments = newArgs;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = false;

                try
                {
                    // Disposing the Process object afterwards only releases the handle; the
                    // started tool keeps running. A non-executable file such as a ".txt" throws
                    // Win32Exception here because the shell is not used.
                    process.Start();
                }
                catch (Win32Exception ex)
                {
                    Console.WriteLine("Win32Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reuses one client for all downloads. A failed file is reported and the loop goes on to
        /// the next, and existing files are skipped unless forceDownload is set.
        /// </summary>
        private static void GetAllTools(string url, bool forceDownload)
        {
            var matches = GetSysInternalsLinks(url);

            Console.WriteLine("Getting all files...");
            using (var client = new WebClient())
            {
                client.Proxy = WebRequest.DefaultWebProxy;
                client.Proxy.Credentials = CredentialCache.DefaultCredentials;
                foreach (Match match in matches)
                {
                    // Group 2 is the link's visible text, and it serves as both the local file
                    // name and the URL suffix.
                    string fileName = match.Groups[2].Value;
                    // ignore directories
                    if (!fileName.Contains(".")) continue;
                    Console.WriteLine("Getting " + fileName);
                    if (forceDownload || !File.Exists(fileName))
                    {
                        try
                        {
                            client.DownloadFile(url + fileName, fileName);
                        }
                        catch (WebException ex)
                        {
                            Console.WriteLine("WebException: " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints usage and then one entry per file link. When terse is set, names are separated by
        /// spaces on one line; Options sets terse only for a single help argument, so running with
        /// no arguments lists one name per line.
        /// </summary>
        private static void ShowTools(string url, bool terse)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write("SysI.exe ");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("(Pronounced 'Sissy'.)");
            Console.ResetColor();
            Console.WriteLine("Lists, gets, and executes tools from Live.SysInternals.com");
            Console.Write("Usage: ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("SYSI * | tool [params] ");
            Console.Write("\t*\t");
            Console.ResetColor();
            Console.WriteLine(": Download all tools");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("\ttool\t");
            Console.ResetColor();
            Console.WriteLine(": is one of the following:\r\n");

            var matches = GetSysInternalsLinks(url);

            foreach (Match match in matches)
            {
                string fileName = match.Groups[2].Value;
                // ignore directories
                if (!fileName.Contains(".")) continue;
                // set colors
                // exe files in yellow
                if (fileName.EndsWith(".exe"))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                }
                // help files in green
                else if (fileName.EndsWith(".hlp", ".chm"))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                }
                else
                {
                    // Resetting here stops a yellow or green colour from carrying over to the next
                    // name.
                    Console.ResetColor();
                }
                if (terse)
                {
                    Console.Write(fileName);
                    Console.Write(" ");
                }
                else Console.WriteLine(fileName);
            }
            Console.ResetColor();
        }

        /// <summary>
        /// The pattern is case-sensitive and matches only upper-case "A HREF" anchors whose target
        /// starts with "/". For example, the anchor for "/procexp.exe" with text "procexp.exe"
        /// gives group 1 "/procexp.exe" and group 2 "procexp.exe". Network errors are not caught
        /// here and propagate to the caller.
        /// </summary>
        private static MatchCollection GetSysInternalsLinks(string url)
        {
            string html;
            using (var client = new WebClient())
            {
                client.Proxy = WebRequest.DefaultWebProxy;
                client.Proxy.Credentials = CredentialCache.DefaultCredentials;
                html = client.DownloadString(url);
            }
            var regex = new Regex(@"<A HREF=""(/[^""]+)"">([^<]+)</A>");
            return regex.Matches(html);
        }
    }

    internal class Options
    {
        public bool help { get; private set; }
        public bool terse { get; private set; }
        public bool allFiles { get; private set; }
        public bool forceDownload { get; private set; }
        public string newArgs { get; private set; }
        public string tool { get; private set; }

        public Options(string[] args)
        {
            // Help mode applies with no arguments or with a help word as the first argument.
            if (args.Length == 0 || args[0].Trim().In("?", "-?", "/?", "help", "-help", "--help", "/help"))
            {
                help = true;
                terse = (args.Length == 1);
            }
            else if (args.Length == 1 && args[0].Trim().In("*", "*!", "-*", "-*!", "--*", "--*!", "/*", "/*!"))
            {
                // The "*" forms count only as the sole argument; "*" followed by more arguments
                // falls through to the tool branch, where the name becomes "*.exe".
                allFiles = true;
                forceDownload = args[0].Contains("!");
            }
            else
            {
                tool = args[0];
                if (args.Length > 1)
                {
                    var other = new string[args.Length - 1];
                    Array.Copy(args, 1, other, 0, args.Length - 1);
                    // Arguments that contain spaces are wrapped in quotes, and their trailing
                    // backslashes are doubled so they don't escape the closing quote; for example,
                    // C:\My Dir\ becomes "C:\My Dir\\".
                    newArgs = string.Join(" ", Array.ConvertAll(other, arg => arg.Contains(" ") ? "\"" + Regex.Replace(arg, @"(\\+)$", "$1$1") + "\"" : arg));
                }
                else newArgs = "";
                forceDownload = false;
                if (tool.EndsWith("!"))
                {
                    forceDownload = true;
                    // TrimEnd removes every trailing '!', so "procexp!!" becomes "procexp".
                    tool = tool.TrimEnd('!');
                }
            }
        }
    }

    public static class extensions
    {
        /// <summary>
        /// Compares whole strings case-insensitively under the invariant culture and returns false
        /// for an empty list.
        /// </summary>
        public static bool In(this string that, params string[] strings)
        {
            foreach (var s in strings)
            {
                if (string.Equals(s, that, StringComparison.InvariantCultureIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only calls with two or more suffixes reach this method. A call with a single string
        /// binds to the built-in string.EndsWith instance method, which is case-sensitive, so the
        /// ".exe" colour check in ShowTools does not match upper-case names.
        /// </summary>
        public static bool EndsWith(this string that, params string[] strings)
        {
            foreach (var s in strings)
            {
                if (that.EndsWith(s, StringComparison.InvariantCultureIgnoreCase)) return true;
            }
            return false;
        }
    }
}

/*
 * Runs the built SysI.exe against a local site and checks what it prints and what it leaves in its
 * working folder. Each test starts from a fresh SiteRun. Within one test, later runs depend on
 * files that earlier runs left, so the order of calls matters.
 */
using System;
using System.IO;
using Xunit;

namespace SysI.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The site lists folders as well as files, so the folder files shows up in its listing and
        /// lets the tests check that SysI leaves it out. psinfo.exe is the stub tool, which only
        /// echoes its arguments.
        /// </summary>
        private static SiteRun SiteWithTools()
        {
            var run = new SiteRun();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Tool.exe"), Path.Combine(run.SiteFolder, "psinfo.exe"));
            File.WriteAllText(Path.Combine(run.SiteFolder, "procexp.chm"), "help");
            File.WriteAllText(Path.Combine(run.SiteFolder, "Eula.txt"), "eula");
            Directory.CreateDirectory(Path.Combine(run.SiteFolder, "files"));
            return run;
        }

        [Fact]
        public void ListsTheToolsOneALineOrAllOnOneLine()
        {
            using var run = SiteWithTools();

            var lines = run.Run().Split('\n');
            Assert.Contains("Usage: SYSI * | tool [params] ", lines);
            Assert.Contains("psinfo.exe", lines);
            Assert.Contains("procexp.chm", lines);
            Assert.Contains("Eula.txt", lines);
            Assert.DoesNotContain("files", lines);

            // With ? all names share one line, each followed by a space, which the asserts below
            // depend on.
            string names = Array.Find(run.Run("?").Split('\n'), line => line.Contains("psinfo.exe"));
            Assert.Contains("procexp.chm ", names);
            Assert.Contains("Eula.txt ", names);
            Assert.DoesNotContain("files", names);
        }

        [Fact]
        public void FetchesAllToolsKeepsThoseThereUnlessForcedAndGoesOnPastAFailure()
        {
            using var run = SiteWithTools();
            // The site lists this dotted folder but answers 404 for it, since it serves only
            // files. Fetching it therefore fails with a WebException, and the asserts below show
            // that the other files still arrived.
            Directory.CreateDirectory(Path.Combine(run.SiteFolder, "old.d"));
            string eula = Path.Combine(run.WorkFolder, "Eula.txt");

            var output = run.Run("*");
            Assert.StartsWith("Getting all files...\n", output);
            Assert.Contains("Getting old.d\nWebException: ", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(run.SiteFolder, "psinfo.exe")), File.ReadAllBytes(Path.Combine(run.WorkFolder, "psinfo.exe")));
            Assert.Equal("eula", File.ReadAllText(eula));
            Assert.False(Directory.Exists(Path.Combine(run.WorkFolder, "files")));

            // A changed local copy shows whether a run downloads again: * keeps it, *! replaces it
            // with the site's copy.
            File.WriteAllText(eula, "mine");
            run.Run("*");
            Assert.Equal("mine", File.ReadAllText(eula));
            run.Run("*!");
            Assert.Equal("eula", File.ReadAllText(eula));
        }

        [Fact]
        public void FetchesAndRunsOneToolFetchingAgainOnlyWhenForced()
        {
            using var run = SiteWithTools();
            string tool = Path.Combine(run.WorkFolder, "psinfo.exe");

            var output = run.Run("psinfo", "a", "b");
            Assert.True(File.Exists(tool));
            Assert.DoesNotContain("(Tool is already downloaded.)", output);
            Assert.Contains("Tool ran with: a, b", output);

            output = run.Run("psinfo", "c");
            Assert.Contains("(Tool is already downloaded.)", output);
            Assert.Contains("Tool ran with: c", output);
            // Run joins arguments unquoted, so this one brings its own quotes. The doubled
            // backslash before the closing quote reaches SysI as one backslash, and the echo shows
            // the path reached the tool as a single argument.
            Assert.Contains(@"Tool ran with: C:\my dir\, e", run.Run("psinfo", @"""C:\my dir\\""", "e"));

            File.WriteAllText(tool, "not a tool");
            output = run.Run("psinfo!", "d");
            Assert.Contains("Tool ran with: d", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(run.SiteFolder, "psinfo.exe")), File.ReadAllBytes(tool));

            // A text file is fetched like a tool but cannot be started, so the run ends with a
            // Win32Exception while the file stays.
            Assert.StartsWith("Win32Exception: ", run.Run("Eula.txt"));
            Assert.Equal("eula", File.ReadAllText(Path.Combine(run.WorkFolder, "Eula.txt")));
        }

        [Fact]
        public void AToolTheSiteLacksIsNeitherKeptNorStarted()
        {
            using var run = SiteWithTools();

            // The site answers 404 for nosuch, and the empty work folder shows that nothing was
            // saved.
            Assert.StartsWith("WebException: ", run.Run("nosuch"));
            Assert.Empty(Directory.GetFiles(run.WorkFolder));
        }
    }
}

/*
 * Checks the updater against an UpdateServer on a free loopback port. The server serves a
 * temporary folder holding a.txt and sub/b.txt, built once by the static constructor and shared by
 * every test. The tests cover the MD5 format, the server check and update info, downloading only
 * changed files, bad or empty info, and error reports reaching the server, which Reported polls
 * for.
 */
using Newtonsoft.Json.Linq;
using RalmeLio.Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace RalmeLio.Tests
{
    public class RalmeLioTests
    {
        /// <summary>
        /// Static initializers run in text order before the static constructor body, so Published
        /// and Prefix exist when it builds the server.
        /// </summary>
        static readonly string Published = NewFolder();
        static readonly string Prefix = "http://127.0.0.1:" + FreePort() + "/";
        static readonly UpdateServer Server;

        /// <summary>
        /// Runs once before the first test; the contents "a" and "b" are what the update tests
        /// later compare against.
        /// </summary>
        static RalmeLioTests()
        {
            File.WriteAllText(Path.Combine(Published, "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(Published, "sub"));
            File.WriteAllText(Path.Combine(Published, "sub", "b.txt"), "b");
            Server = new UpdateServer(Prefix, Published);
            Program.ServerUrl = Prefix;
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Port 0 lets the system choose a free port; the listener is stopped so that port is free
        /// again for the server.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Reports arrive asynchronously, so this polls 50 times at 100 ms intervals (about five
        /// seconds); the lock matches the one the server takes when adding from its callback
        /// thread.
        /// </summary>
        static async Task<bool> Reported(string text)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (Server.ErrorMessages)
                {
                    if (Server.ErrorMessages.Any(m => m.Contains(text))) return true;
                }
                await Task.Delay(100);
            }
            return false;
        }

        [Fact]
        public void GetMd5GivesUpperHexOfFile()
        {
            string file = Path.Combine(NewFolder(), "hello.txt");
            File.WriteAllText(file, "hello\n");
            // WriteAllText writes UTF-8 without a byte-order mark, so the hash is of exactly the
            // six bytes, as uppercase hex with no dashes.
            Assert.Equal("B1946AC92492D2347C6235B4D2611184", new RalmeLio(Prefix).GetMd5(file));
        }

        [Fact]
        public async Task ServerCheckAndUpdateInfo()
        {
            RalmeLio up = new RalmeLio(Prefix + "update.json");
            // Nothing listens on this fresh port, so the check is false and GetUpdateInfo gives an
            // empty string.
            RalmeLio down = new RalmeLio("http://127.0.0.1:" + FreePort() + "/update.json");
            Assert.True(await up.IsUpdateServerAvailable());
            Assert.False(await down.IsUpdateServerAvailable());
            JArray files = (JArray)JObject.Parse(await up.GetUpdateInfo())["files"];
            // Root files get dir "\" because the server prefixes a backslash to an empty directory
            // name; ordinal sorting removes any dependence on the file enumeration order.
            Assert.Equal(new[] { @"\ a.txt", @"\sub b.txt" }, files.Select(f => f["dir"] + " " + f["fnm"]).OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(string.Empty, await down.GetUpdateInfo());
        }

        [Fact]
        public async Task UpdateDownloadsOnlyChangedFiles()
        {
            string folder = NewFolder();
            // This copy matches the server's a.txt, so its MD5 matches and only sub/b.txt should
            // be downloaded.
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            RalmeLio updater = new RalmeLio(Prefix + "update.json");
            List<string> progress = new List<string>();
            updater.Progressed += (sender, e) => progress.Add(updater.NowValue + "/" + updater.Maximum + " " + updater.NowFnm);
            UpdateResult result = await updater.UpdateFiles(folder, await updater.GetUpdateInfo());
            Assert.True(result.IsSuccess);
            Assert.Equal("업데이트성공", result.Message);
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
            // One event only, yet it reads 2/2, so Maximum counts both entries; NowFnm includes
            // both the URL and the local target, joined from folder, dir and fnm with backslashes.
            string report = Assert.Single(progress);
            Assert.StartsWith("2/2 ", report);
            Assert.Contains(Prefix + "sub/b.txt", report);
            Assert.Contains(folder + @"\sub\b.txt", report);
        }

        [Fact]
        public async Task UpdateReportsBadEntriesAndFailsOnEmptyInfo()
        {
            // The "update" subfolder keeps the ".." entry inside a fresh temporary folder, where
            // its absence can be checked.
            string folder = Directory.CreateDirectory(Path.Combine(NewFolder(), "update")).FullName;
            RalmeLio updater = new RalmeLio(Prefix + "update.json");
            // Json.NET accepts single quotes; the C# text \\\\ becomes the JSON '\\', which is a
            // dir of "\"; md5 "1" never matches a real hash, which forces both downloads.
            string info = "{'files':[{'fnm':'x.txt','url':'" + Prefix + "missing.txt','md5':'1','dir':'\\\\'},"
                + "{'fnm':'out.txt','url':'" + Prefix + "a.txt','md5':'1','dir':'\\\\..'}]}";
            File.WriteAllText(Path.Combine(folder, "x.txt"), "old");
            UpdateResult failed = await updater.UpdateFiles(folder, info);
            // The 404 from the first entry becomes the message, and the existing x.txt keeps
            // "old".
            Assert.Equal("업데이트실패 : The remote server returned an error: (404) Not Found.", failed.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "x.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "..", "out.txt")));
            // Each bad entry is reported separately, with its URL and exception text joined by
            // <p></p>.
            Assert.True(await Reported(Prefix + "missing.txt<p></p>The remote server returned an error: (404)"));
            Assert.True(await Reported("Target path is outside the update folder"));
            // Empty info gives a failure result instead of throwing.
            UpdateResult empty = await updater.UpdateFiles(folder, string.Empty);
            Assert.False(empty.IsSuccess);
            Assert.StartsWith("업데이트실패 : ", empty.Message);
        }

        [Fact]
        public async Task ErrorReportArrivesIntact()
        {
            string id = Guid.NewGuid().ToString();
            // The random id makes the report unique to this test; quotes and backslashes must
            // survive, and CRLF arrives as <p></p>.
            ErorrHandler.handle(id + " \"quoted\" C:\\dir\r\nnext", "trace");
            Assert.True(await Reported(id + " \"quoted\" C:\\dir<p></p>next"));
        }
    }
}

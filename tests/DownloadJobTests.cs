/*
 * Tests the two download dispatchers and the uTorrentRemote program against the TrackerSites web
 * app, run as a child process. TrackerSites, a class fixture shared by every test of
 * DownloadJobTests, writes two torrent files of random bytes to a temporary folder. It picks a
 * free port, starts TrackerSites.dll on it with the App.config accounts, waits until the port
 * accepts connections and sets http_proxy for this process. Tests either call a dispatcher here or
 * run uTorrentRemote.dll with the proxy. They wait on a ListLog for lines and compare the saved
 * file's bytes with the fixture's bytes. Dispose kills the sites and deletes the folder.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using uTorrentRemote.TokenDispatchers;
using Xunit;

namespace uTorrentRemote.Tests
{
    /// <summary>
    /// Starts stubs/TrackerSites with the accounts of App.config and a topic of each site, and sends this process's requests through it
    /// </summary>
    public class TrackerSites : IDisposable
    {
        /// <summary>
        /// The ids 12345 and 678 match the file names the constructor writes; the sites only link
        /// or serve a topic whose N.torrent exists.
        /// </summary>
        public const string RuTrackerTopic = "http://rutracker.org/forum/viewtopic.php?t=12345";
        public const string AnimeLayerDetails = "http://animelayer.ru/details.php?id=678";
        public readonly string Torrents = Path.Combine(Path.GetTempPath(), "trackersites-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Sixteen fresh random bytes per run, so a match proves the file came from this site and
        /// this run.
        /// </summary>
        public readonly byte[] RuTrackerTorrent = Guid.NewGuid().ToByteArray();
        public readonly byte[] AnimeLayerTorrent = Guid.NewGuid().ToByteArray();
        public readonly string Proxy;
        readonly Process sites;

        public TrackerSites()
        {
            Directory.CreateDirectory(Torrents);
            File.WriteAllBytes(Path.Combine(Torrents, "12345.torrent"), RuTrackerTorrent);
            File.WriteAllBytes(Path.Combine(Torrents, "678.torrent"), AnimeLayerTorrent);
            // An empty suffix keeps the App.config passwords, so logins succeed.
            sites = Start("", out Proxy);
            // Set only after the sites answer; child processes get their proxy from Dotnet
            // instead.
            Environment.SetEnvironmentVariable("http_proxy", Proxy);
        }

        /// <summary>
        /// Starts the sites with the passwords of App.config followed by passwordSuffix
        /// </summary>
        public Process Start(string passwordSuffix, out string proxy)
        {
            // Port 0 lets the system pick a free port, which is read back and released so
            // TrackerSites can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            proxy = "http://127.0.0.1:" + port;
            // The sites' output goes to a ListLog that no test reads.
            var process = Dotnet(proxy, new ListLog(), "TrackerSites.dll", "--urls", proxy, "--torrents", Torrents,
                "--rutracker_login", Setting("rutracker_login"), "--rutracker_password", Setting("rutracker_password") + passwordSuffix,
                "--animelayer_login", Setting("animelayer_login"), "--animelayer_password", Setting("animelayer_password") + passwordSuffix);
            // Polls up to 100 times at 100 ms, about ten seconds, until a connection succeeds.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return process;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("TrackerSites did not start");
        }

        /// <summary>
        /// Returns null for a key missing from appSettings.
        /// </summary>
        static string Setting(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>
        /// Runs a program of the test's folder with the proxy given, its output going to the log
        /// </summary>
        public static Process Dotnet(string proxy, ListLog log, params string[] args)
        {
            // The working directory lets bare names like TrackerSites.dll resolve in the test
            // output folder.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            // Overrides, for the child only, the http_proxy this process may have set.
            info.Environment["http_proxy"] = proxy;
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            var process = Process.Start(info);
            // A null Data marks the end of output and is skipped; the handler must be attached
            // before BeginOutputReadLine.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) log.Write(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        public void Dispose()
        {
            // Only the process from the constructor is killed here; WrongPasswordIsReported kills
            // its own second instance.
            sites.Kill();
            Directory.Delete(Torrents, true);
        }
    }

    public class DownloadJobTests : IClassFixture<TrackerSites>
    {
        readonly TrackerSites sites;

        public DownloadJobTests(TrackerSites sites)
        {
            this.sites = sites;
        }

        /// <summary>
        /// Takes the path after the last " to " in the log line and reads it from the test folder.
        /// For "... to X.torrent" it reads BaseDirectory/X.torrent; an absolute path replaces the
        /// base in Path.Combine.
        /// </summary>
        static byte[] Downloaded(ListLog log, string site)
        {
            var line = log.WaitFor("Torrent file downloaded from http://" + site);
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, line.Substring(line.LastIndexOf(" to ") + 4)));
        }

        [Fact]
        public void RuTrackerTopicIsDownloadedOnce()
        {
            var log = new ListLog();
            var dispatcher = new RuTrackerDownloadDispatcher(log);

            Assert.True(dispatcher.TryToken(new Token(TrackerSites.RuTrackerTopic)));
            log.WaitFor("Added " + TrackerSites.RuTrackerTopic);
            Assert.Equal(sites.RuTrackerTorrent, Downloaded(log, "dl.rutracker.org/"));
            // A repeat of the same topic is refused, and so is a link of the other site.
            Assert.False(dispatcher.TryToken(new Token(TrackerSites.RuTrackerTopic)));
            Assert.False(dispatcher.TryToken(new Token(TrackerSites.AnimeLayerDetails)));
        }

        [Fact]
        public void AnimeLayerDetailsAreDownloadedOnceInAnyForm()
        {
            var log = new ListLog();
            var dispatcher = new AnimeLayerDownloadDispatcher(log);

            Assert.True(dispatcher.TryToken(new Token(TrackerSites.AnimeLayerDetails)));
            log.WaitFor("Added " + TrackerSites.AnimeLayerDetails);
            Assert.Equal(sites.AnimeLayerTorrent, Downloaded(log, "animelayer.ru/"));
            // The www host, an extra query parameter and upper case all count as the already added
            // id 678.
            Assert.False(dispatcher.TryToken(new Token("http://www.animelayer.ru/details.php?id=678&hit=1")));
            Assert.False(dispatcher.TryToken(new Token("HTTP://ANIMELAYER.RU/DETAILS.PHP?ID=678")));
            Assert.False(dispatcher.TryToken(new Token(TrackerSites.RuTrackerTopic)));
        }

        [Fact]
        public void TopicWithoutTorrentIsNotDownloaded()
        {
            var log = new ListLog();

            // TryToken still accepts a topic whose page has no download link; the failure only
            // shows in the log.
            Assert.True(new RuTrackerDownloadDispatcher(log).TryToken(new Token("http://rutracker.org/forum/viewtopic.php?t=99")));
            log.WaitFor("torrent download link not found");
        }

        [Fact]
        public void ProgramDownloadsTheLinksOfATokenFileAndLogsTheOtherLines()
        {
            var tokenFile = Path.GetTempFileName();
            File.WriteAllLines(tokenFile, new[] { TrackerSites.RuTrackerTopic, TrackerSites.AnimeLayerDetails, "no link here" });
            var log = new ListLog();
            // Kill in finally ends the child even when an assertion fails.
            using var program = TrackerSites.Dotnet(sites.Proxy, log, "uTorrentRemote.dll", tokenFile);
            try
            {
                log.WaitFor(" no link here");
                Assert.Equal(sites.RuTrackerTorrent, Downloaded(log, "dl.rutracker.org/"));
                Assert.Equal(sites.AnimeLayerTorrent, Downloaded(log, "animelayer.ru/"));
            }
            finally
            {
                program.Kill();
                File.Delete(tokenFile);
            }
        }

        [Fact]
        public void ProgramWarnsOfAMissingTokenFile()
        {
            var log = new ListLog();
            // The fixture's folder never holds missing.txt.
            using var program = TrackerSites.Dotnet(sites.Proxy, log, "uTorrentRemote.dll", Path.Combine(sites.Torrents, "missing.txt"));
            log.WaitFor("Warning: ");
            program.Kill();
        }

        [Fact]
        public void WrongPasswordIsReported()
        {
            var tokenFile = Path.GetTempFileName();
            File.WriteAllLines(tokenFile, new[] { TrackerSites.RuTrackerTopic, TrackerSites.AnimeLayerDetails });
            // A second sites instance on its own port and folder, whose passwords carry "-other",
            // so App.config logins are rejected.
            using var otherSites = sites.Start("-other", out var proxy);
            var log = new ListLog();
            using var program = TrackerSites.Dotnet(proxy, log, "uTorrentRemote.dll", tokenFile);
            try
            {
                // The program keeps running after these errors, hence the Kill.
                log.WaitFor("ERROR Can't log in to rutracker.org (will keep on trying)");
                log.WaitFor("ERROR Can't log in to animelayer.ru (will keep on trying)");
            }
            finally
            {
                program.Kill();
                otherSites.Kill();
                File.Delete(tokenFile);
            }
        }
    }
}

/*
 * Tests ImapTokenSource against the IMAP server named in App.config. Each test first empties the
 * inbox through its own MailKit connection, then appends mails and reads tokens through a fresh
 * source. The inbox must be emptied before a source is built, as the source reads whatever unseen
 * mail is there.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using uTorrentRemote.TokenSources.Imap;
using Xunit;

namespace uTorrentRemote.Tests
{
    /// <summary>
    /// The mail job against the mail server that stubs/mailserver/mailserver.sh starts
    /// </summary>
    public class MailJobTests
    {
        static string Setting(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>
        /// Marks every message Deleted and expunges, skipped when the inbox is already empty; the
        /// caller disposes the open client.
        /// </summary>
        static ImapClient OpenEmptyInbox()
        {
            var client = new ImapClient();
            client.Connect(Setting("imap_server"), int.Parse(Setting("imap_port")), SecureSocketOptions.None);
            client.Authenticate(Setting("imap_email"), Setting("imap_password"));
            client.Inbox.Open(FolderAccess.ReadWrite);
            if (client.Inbox.Count > 0)
            {
                client.Inbox.AddFlags(UniqueIdRange.All, MessageFlags.Deleted, true);
                client.Inbox.Expunge();
            }
            return client;
        }

        static void Append(ImapClient client, string headers, string body)
        {
            // The blank line between the To header and the body ends the headers.
            var raw = headers + "\r\nTo: " + Setting("imap_email") + "\r\n\r\n" + body + "\r\n";
            client.Inbox.Append(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(raw))));
        }

        [Fact]
        public void UnseenUtorrentMailsGiveTheirDistinctLinksAndBecomeSeen()
        {
            using var client = OpenEmptyInbox();
            // Of four mails, only the first and third have subject utorrent, differing in case and
            // spacing; the fourth has no From.
            Append(client, "From: me@localhost\r\nSubject: utorrent",
                "http://rutracker.org/forum/viewtopic.php?t=111\r\nhttp://animelayer.ru/details.php?id=222 http://rutracker.org/forum/viewtopic.php?t=333");
            Append(client, "From: me@localhost\r\nSubject: news", "http://rutracker.org/forum/viewtopic.php?t=444");
            Append(client, "From: me@localhost\r\nSubject:  UTorrent ",
                "again http://rutracker.org/forum/viewtopic.php?t=111 and http://www.animelayer.ru/details.php?id=555&hit=1");
            Append(client, "Subject: utorrent", "no sender http://rutracker.org/forum/viewtopic.php?t=666");

            var source = new ImapTokenSource(new ListLog());
            var tokens = new System.Collections.Generic.List<string>();
            while (source.IsNextTokenAvailable())
                tokens.Add(source.FetchNextToken().ToString());

            // Within a mail, the rutracker links come before its animelayer links. The third
            // mail's repeated t=111 is dropped; the news and sender-less mails give nothing.
            Assert.Equal(new[] {
                "http://rutracker.org/forum/viewtopic.php?t=111",
                "http://rutracker.org/forum/viewtopic.php?t=333",
                "http://animelayer.ru/details.php?id=222",
                "http://www.animelayer.ru/details.php?id=555&hit=1" }, tokens);
            // Lets this connection learn of the flags the source stored over its own connection.
            client.Inbox.Check();
            var seen = client.Inbox.Fetch(0, -1, MessageSummaryItems.Flags).Select(m => m.Flags.Value.HasFlag(MessageFlags.Seen));
            // Only the two utorrent mails with a sender became seen.
            Assert.Equal(new[] { true, false, true, false }, seen);
            Assert.Null(source.FetchNextToken());
            // A new source finds no unseen utorrent mail left.
            Assert.False(new ImapTokenSource(new ListLog()).IsNextTokenAvailable());
        }

        [Fact]
        public void UnreachableMailServerIsLoggedAndGivesNoToken()
        {
            var settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only; clearing the non-public IsReadOnly flag lets the test
            // point the port elsewhere so connecting fails.
            var isReadOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            var port = settings["imap_port"];
            isReadOnly.SetValue(settings, false);
            settings["imap_port"] = "1";
            try
            {
                var log = new ListLog();
                Assert.False(new ImapTokenSource(log).IsNextTokenAvailable());
                // The failure is logged rather than thrown.
                log.WaitFor("Exception: ");
            }
            finally
            {
                // Restores the port and read-only state so other tests see the real settings.
                settings["imap_port"] = port;
                isReadOnly.SetValue(settings, true);
            }
        }

        [Fact]
        public void MailboxWithoutUnseenMailGivesNoToken()
        {
            using var client = OpenEmptyInbox();
            var source = new ImapTokenSource(new ListLog());

            Assert.False(source.IsNextTokenAvailable());
            Assert.Null(source.FetchNextToken());
        }
    }
}

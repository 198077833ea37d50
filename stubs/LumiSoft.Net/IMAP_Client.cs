// Stand-in for the LumiSoft.Net IMAP client: the members that uTorrentRemote calls, handing the protocol on to MailKit.
// Message numbers are sequence numbers (1-based), as uTorrentRemote asks for them (uid false).
using System;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace LumiSoft.Net.IMAP.Client
{
    public class IMAP_Client : IDisposable
    {
        readonly ImapClient client = new ImapClient();
        ImapFolder folder;

        public void Connect(string host, int port, bool ssl)
        {
            client.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        public void Login(string user, string password)
        {
            client.Authenticate(user, password);
        }

        public void SelectFolder(string folder)
        {
            this.folder = (ImapFolder)client.GetFolder(folder);
            this.folder.Open(FolderAccess.ReadWrite);
        }

        /// <summary>
        /// Sends SEARCH CHARSET charset criteria and returns the sequence numbers of the messages found
        /// </summary>
        public int[] Search(bool uid, string charset, string criteria)
        {
            // uid is ignored and sequence numbers always come back, unlike LumiSoft.Net, where uid
            // true gives UIDs.
            var uids = folder.Search("CHARSET " + charset + " " + criteria).UniqueIds;
            return folder.Fetch(uids, MessageSummaryItems.UniqueId).Select(m => m.Index + 1).ToArray();
        }

        /// <summary>
        /// Raises NextMessage, then Envelope and Body as the items ask, for each message of the set
        /// </summary>
        public void Fetch(bool uid, IMAP_SequenceSet seqSet, IMAP_Fetch_DataItem[] items, IMAP_Client_FetchHandler handler)
        {
            // The numbers are taken as sequence numbers whatever uid says.
            foreach (var message in folder.Fetch(seqSet.Numbers.Select(n => n - 1).ToList(), MessageSummaryItems.Envelope))
            {
                handler.OnNextMessage();
                if (items.Any(item => item is IMAP_Fetch_DataItem_Envelope))
                    handler.OnEnvelope(new IMAP_Envelope(message.Envelope));
                if (items.Any(item => item is IMAP_Fetch_DataItem_BodyPeek))
                {
                    var e = handler.OnBody();
                    if (e.Stream != null)
                    {
                        using (var raw = folder.GetStream(message.Index, string.Empty))
                            raw.CopyTo(e.Stream);
                    }
                    e.OnStoringCompleted();
                }
            }
        }

        public void StoreMessageFlags(bool uid, IMAP_SequenceSet seqSet, IMAP_Flags_SetType setType, IMAP_MessageFlags flags)
        {
            folder.AddFlags(seqSet.Numbers.Select(n => n - 1).ToList(), (MessageFlags)flags, true);
        }

        public void Disconnect()
        {
            client.Disconnect(true);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    public class IMAP_Client_FetchHandler
    {
        public event EventHandler NextMessage;

        public event EventHandler<EventArgs<IMAP_Envelope>> Envelope;

        public event EventHandler<IMAP_Client_Fetch_Body_EArgs> Body;

        internal void OnNextMessage()
        {
            NextMessage?.Invoke(this, EventArgs.Empty);
        }

        internal void OnEnvelope(IMAP_Envelope envelope)
        {
            Envelope?.Invoke(this, new EventArgs<IMAP_Envelope>(envelope));
        }

        internal IMAP_Client_Fetch_Body_EArgs OnBody()
        {
            var e = new IMAP_Client_Fetch_Body_EArgs();
            Body?.Invoke(this, e);
            return e;
        }
    }

    public class IMAP_Client_Fetch_Body_EArgs : EventArgs
    {
        /// <summary>
        /// The stream that the handler gives for the raw message
        /// </summary>
        public Stream Stream { get; set; }

        public event EventHandler StoringCompleted;

        internal void OnStoringCompleted()
        {
            StoringCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Plain holder for one fetched mail: its id, its envelope subject and its decoded body text.
 */
namespace uTorrentRemote.TokenSources.Imap
{
    class ImapMessage
    {
        public int Id
        {
            get;
            set;
        }

        public string Subject
        {
            get;
            set;
        }

        public string Body
        {
            get;
            set;
        }
    }
}

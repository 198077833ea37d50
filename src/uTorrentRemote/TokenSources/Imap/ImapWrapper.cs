/*
 * Talks to the IMAP server through LumiSoft's IMAP_Client. The constructor connects, logs in and
 * selects INBOX using app settings; GetUnseenMessages returns the unseen messages whose subject
 * matches, with envelope and body loaded; and MarkSeen flags one message as read. Loading runs in
 * two steps that share the client. SubjectFilterStep fetches only envelopes to filter by subject,
 * then MessageLoadStep fetches envelope and body of the messages that pass. Both steps map fetch
 * callbacks back to ids by counting NextMessage events, so they rely on responses arriving in the
 * order of the requested ids.
 */
using LumiSoft.Net.IMAP;
using LumiSoft.Net.IMAP.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace uTorrentRemote.TokenSources.Imap
{
    class ImapWrapper : IDisposable
    {

        private IMAP_Client client;
        private ILog log;

        /// <summary>
        /// List of IMAP messages that contain the scan subject
        /// </summary>
        List<ImapMessage> imapMessages = null;

        /// <summary>
        /// Connects and logs in eagerly, so construction itself throws on a bad host, bad
        /// credentials, or an imap_port or imap_use_ssl setting that does not parse.
        /// ImapTokenSource catches this around its using block.
        /// </summary>
        public ImapWrapper( ILog log)
        {
            this.log = log;
            client = new IMAP_Client();
            client.Connect(ConfigurationManager.AppSettings["imap_server"],
                int.Parse(ConfigurationManager.AppSettings["imap_port"]),
                bool.Parse(ConfigurationManager.AppSettings["imap_use_ssl"]));
            client.Login(ConfigurationManager.AppSettings["imap_email"],
                ConfigurationManager.AppSettings["imap_password"]);
            client.SelectFolder("INBOX");
        }

        /// <summary>
        /// Get all unseen messages from the server
        /// </summary>
        public List<ImapMessage> GetUnseenMessages( string subject )
        {
            // The ids found here are passed unchanged to both fetches and to MarkSeen, all called
            // with the same false first argument. An exception from this search is not caught here
            // and reaches the caller.
            var unseen_ids = client.Search(false, "UTF-8", "unseen");
            // null, rather than an empty list, means there is nothing to scan, and callers test
            // for null.
            if( unseen_ids.Count() == 0)
                return null;
            try 
            {
                // The first step fetches envelopes only, so bodies are downloaded just for
                // messages whose subject matches.
                var subjectFilterStep = new SubjectFilterStep( client, subject, unseen_ids );

                var subjectids = subjectFilterStep.GetIdsWithSubject();

                if (subjectids.Count() == 0)
                    return null;

                var messageLoadStep = new MessageLoadStep(client, subjectids);

                return messageLoadStep.GetMessages();
            }
            catch (Exception ee)
            {
                // Any failure in the two steps is logged and reported as no messages, so the scan
                // ends without marking anything seen.
                log.Write("Exception: " + ee.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds the Seen flag to one message id. Failures are logged and swallowed, so that message
        /// stays unseen and is found again by the next search.
        /// </summary>
        public void MarkSeen(ImapMessage imapMessage)
        {
            try
            {
                IMAP_SequenceSet ids = new IMAP_SequenceSet();
                ids.Parse(imapMessage.Id.ToString());
                client.StoreMessageFlags(false, ids, IMAP_Flags_SetType.Add, IMAP_MessageFlags.Seen);
            }
            catch( Exception e )
            {
                log.Write("Exception: " + e.Message);
            }
            
        }

        /// <summary>
        /// Disconnects before disposing the client. ImapTokenSource reaches this through its using
        /// block at the end of each scan.
        /// </summary>
        public void Dispose()
        {
            client.Disconnect();
            client.Dispose();
        }

        /// <summary>
        /// Base class for the fetch steps. Each step holds the already logged-in client it shares
        /// with the wrapper.
        /// </summary>
        private abstract class WrapperStep
        {
            protected IMAP_Client client;

            public WrapperStep(IMAP_Client client)
            {
                this.client = client;
            }
        }

        /// <summary>
        /// Check subjects of all messages
        /// </summary>
        private sealed class SubjectFilterStep : WrapperStep
        {
            //stores unseen ids of all messages
            private int[] unseen_ids;

            //counter of not checked subjects
            private int countToLoad = 0;

            //Builder for imapMessages
            private List<int> result = null;

            string subject = null;

            int currentIndex = 0;

            /// <summary>
            /// unseen_ids must be in the order the server answers, because envelope callbacks are
            /// matched to ids by position.
            /// </summary>
            public SubjectFilterStep(IMAP_Client client, string subject, int[] unseen_ids ) : base(client)
            {
                this.subject = subject;
                this.unseen_ids = unseen_ids;
            }

            /// <summary>
            /// Example: with unseen ids [4, 7, 9], if the second envelope has From set and the
            /// subject " uTorrent ", trimming and lowercasing make it equal utorrent, so [7] is
            /// returned.
            /// </summary>
            public int[] GetIdsWithSubject()
            {

                currentIndex = 0;

                countToLoad = unseen_ids.Count();
                result = new List<int>();
                
                //First fetch the subjects of each message

                IMAP_Client_FetchHandler fetchHandler = new IMAP_Client_FetchHandler();
                fetchHandler.Envelope += new EventHandler<LumiSoft.Net.EventArgs<IMAP_Envelope>>(fetchHandler_Envelope);
                fetchHandler.NextMessage += new EventHandler(fetchHandler_NextMessage);

                //request the subjects
                IMAP_SequenceSet sec = new IMAP_SequenceSet();
                // Builds one sequence set such as 4,7,9, so all envelopes come back in a single
                // FETCH.
                sec.Parse(string.Join(",", unseen_ids));
                client.Fetch( false, sec, new[] { new IMAP_Fetch_DataItem_Envelope() }, fetchHandler);
                //the fetch is synchronous: a subject that has not come by now will not come
                countToLoad = 0;
                while (countToLoad > 0)
                {
                    System.Threading.Thread.Sleep(500);
                }

                return result.ToArray();
            }

            /// <summary>
            /// The envelope handler takes currentIndex - 1 as the current message's position in
            /// unseen_ids. That needs this event to fire once per message, before that message's
            /// envelope.
            /// </summary>
            void fetchHandler_NextMessage(object sender, EventArgs e)
            {
                currentIndex++;
            }

            void fetchHandler_Envelope(object sender, LumiSoft.Net.EventArgs<IMAP_Envelope> e)
            {
                IMAP_Envelope imapEnvelope = e.Value;
                // Messages without a From address or with a blank subject are never matched.
                if (imapEnvelope.From != null && !string.IsNullOrWhiteSpace(imapEnvelope.Subject))
                {
                    // Only the envelope subject is trimmed, while the requested subject is just
                    // lowercased. The requested subject must therefore be given without
                    // surrounding spaces.
                    if (imapEnvelope.Subject.Trim().ToLower() == subject.ToLower())
                        result.Add(unseen_ids[currentIndex - 1]);
                }
                countToLoad--;
            }
        }

        private sealed class MessageLoadStep : WrapperStep
        {
            /// <summary>
            /// Array of unseen isd
            /// </summary>
            int[] ids = null;

            /// <summary>
            /// Current index of the parsed message
            /// </summary>
            int currentIndex = 0;

            /// <summary>
            /// Counter of not loaded messages
            /// </summary>
            int countToLoad = 0;

            /// <summary>
            /// Builder for imapMessages
            /// </summary>
            List<ImapMessage> result = null;

            /// <summary>
            /// current parsed item
            /// </summary>
            ImapMessage currentMessage = null;

            /// <summary>
            /// Stream with message
            /// </summary>
            MemoryStream storeStream = null;

            /// <summary>
            /// ids are the matching ids in fetch order, and the callbacks index into them by
            /// position.
            /// </summary>
            public MessageLoadStep(IMAP_Client client, int[] ids) : base(client) 
            {
                this.ids = ids;
            }

            /// <summary>
            /// Returns null when given no ids. Otherwise it returns the messages whose body
            /// finished storing, in the order their bodies completed.
            /// </summary>
            public List<ImapMessage> GetMessages()
            {
                 currentIndex = 0;

                countToLoad = ids.Count();

                
                if (countToLoad == 0)
                    return null;

                var sec = new IMAP_SequenceSet();
                sec.Parse(string.Join(",", ids));

                //fetch each message by its id
                var fetchHandler = new IMAP_Client_FetchHandler();
                fetchHandler.NextMessage += new EventHandler(fetchHandler_NextMessage);
                fetchHandler.Envelope += new EventHandler<LumiSoft.Net.EventArgs<IMAP_Envelope>>(fetchHandler_Envelope);
                fetchHandler.Body += new EventHandler<IMAP_Client_Fetch_Body_EArgs>(fetchHandler_Body);

                result = new List<ImapMessage>();
                // BodyPeek reads the body without setting the Seen flag, as BODY.PEEK does in
                // IMAP, so a message stays unseen until MarkSeen runs after its links were
                // scanned. The envelope item gives each message its id before its body arrives.
                client.Fetch(false, sec, new IMAP_Fetch_DataItem[] { new IMAP_Fetch_DataItem_Envelope(), new IMAP_Fetch_DataItem_BodyPeek() }, fetchHandler);
                //the fetch is synchronous: a message that has not come by now will not come
                countToLoad = 0;
                while (countToLoad > 0)
                {
                    System.Threading.Thread.Sleep(500);
                }

                return result;
            }

            /// <summary>
            /// Starts a new ImapMessage for each envelope. The body handler fills and stores this
            /// same object, so an envelope must arrive before its body.
            /// </summary>
            void fetchHandler_Envelope(object sender, LumiSoft.Net.EventArgs<IMAP_Envelope> e)
            {

                currentMessage = new ImapMessage();
                currentMessage.Id = ids[currentIndex - 1];
                IMAP_Envelope imapEnvelope = e.Value;
                // Subject stays null when From is missing or the subject is blank. The message is
                // still kept and its body scanned.
                if (imapEnvelope.From == null || string.IsNullOrWhiteSpace(imapEnvelope.Subject)) { }
                else
                {
                    currentMessage.Subject = imapEnvelope.Subject;
                }
            }

            /// <summary>
            /// Each message's body is loaded to stream
            /// </summary>
            void fetchHandler_Body(object sender, IMAP_Client_Fetch_Body_EArgs e)
            {
                // A fresh stream for each body gives the library a place to write it. The stream
                // is read only after StoringCompleted.
                storeStream = new MemoryStream();
                e.Stream = storeStream;
                e.StoringCompleted += delegate(object sender2, EventArgs e2)
                {
                    // Rewinds so the reader starts at the first byte written. StreamReader decodes
                    // with its default UTF-8 and byte-order-mark detection.
                    storeStream.Position = 0;
                    StreamReader rdr = new StreamReader(storeStream);
                    currentMessage.Body = rdr.ReadToEnd();
                    // A message is added to result only here, so a message whose body never
                    // completes is not returned.
                    result.Add(currentMessage);
                    countToLoad--;
                };
            }

            /// <summary>
            /// Continue parsing with next message
            /// </summary>
            void fetchHandler_NextMessage(object sender, EventArgs e)
            {
                // Same counting scheme as in SubjectFilterStep: currentIndex - 1 is the position
                // in ids of the message now arriving.
                currentIndex++;
            }

        }

    }

}

/*
 * Turns unread mail into tokens. init runs on first use, and again whenever all tokens are used up
 * and more than 60 seconds have passed. It opens an ImapWrapper, loads unseen messages with the
 * subject utorrent, collects every matching rutracker or animelayer URL from their bodies into a
 * de-duplicated list, and marks each scanned message seen. IsNextTokenAvailable and FetchNextToken
 * both refresh the list this way, then walk it with currentIndex. A refresh happens only once the
 * index has passed the end, so it never discards a token that was not yet fetched.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;

namespace uTorrentRemote.TokenSources.Imap
{
    /// <summary>
    /// Fethes IMAP messages and parses their content
    /// </summary>
    public class ImapTokenSource : ITokenSource
    {
        /// <summary>
        /// Log to be written to 
        /// </summary>
        ILog log;

        /// <summary>
        /// List of regex to find in the messages
        /// </summary>
        List<String> tokenRegexs;

        /// <summary>
        /// Is true when the source is initialized
        /// </summary>
        bool isInitiated = false;

        /// <summary>
        /// Current index of token list
        /// </summary>
        int currentIndex = 0;        

        /// <summary>
        /// Timestamp of last token list initialization
        /// </summary>
        DateTime lastInitDateStamp = DateTime.MinValue;

        /// <summary>
        /// Container for fetched tokens
        /// </summary>
        List<Token> tokens = new List<Token>();        

        /// <summary>
        /// Both patterns need an id of at least two digits. They match anywhere in the body, and
        /// each match becomes one token.
        /// </summary>
        public ImapTokenSource( ILog log )
        {
            this.log = log;
            log.Write( "Looking for commands in " + ConfigurationManager.AppSettings["imap_email"]);
            tokenRegexs = new List<string>();
            tokenRegexs.Add(@"http\://rutracker\.org/forum/viewtopic\.php\?t=\d\d+");
            tokenRegexs.Add(@"http\://(www\.)*animelayer\.ru/details\.php\?id=\d\d+(&hit=1)*");
        }

        private void init()
        {
            // A fresh list is started for each scan, so links from an earlier scan can come back.
            // The dispatchers' urls dictionaries refuse those repeats.
            tokens.Clear();
            currentIndex = 0;
            tokens = new List<Token>();
            try
            {
                // Constructing the wrapper connects and logs in, and disposing it disconnects, so
                // each scan uses its own connection.
                using (var imapWrapper = new ImapWrapper(log))
                {
                    // null means either no unseen mail with that subject or a failure inside the
                    // wrapper. In both cases nothing is marked seen.
                    var imapMessages = imapWrapper.GetUnseenMessages("utorrent");
                    if (imapMessages != null)
                    {
                        log.Write( "Received messages: " + imapMessages.Count );
                        int addedTokenCount = 0;
                        foreach (var imapMessage in imapMessages)
                        {                     
                            foreach ( var reg in tokenRegexs )
                            {
                                var regex = new Regex(reg, RegexOptions.Multiline | RegexOptions.IgnoreCase );
                                var matchCollection = regex.Matches(imapMessage.Body);
                                foreach (Match match in matchCollection)
                                {
                                    Token token = new Token(match.Value);
                                    // Contains goes through Token.Equals, so a link found in
                                    // several messages, or twice in one, is kept once.
                                    if (!tokens.Contains(token))
                                    {
                                        addedTokenCount += 1;
                                        tokens.Add(token);
                                    }
                                }
                            }
                            // Marked seen after its body was scanned, even when nothing matched,
                            // so the next search skips it.
                            imapWrapper.MarkSeen(imapMessage);
                        
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is logged, and tokens collected before it stay usable. The flags below
                // are still set, so the next attempt waits more than 60 seconds.
                log.Write("Exception: " + e.Message);
            }
            isInitiated = true;
            lastInitDateStamp = DateTime.Now;
        }

        /// <summary>
        /// Example: a scan at t = 0 s yields two tokens. After both are fetched, a call at t = 30 s
        /// returns false without contacting the server, while a call at t = 61 s triggers a new
        /// scan.
        /// </summary>
        private bool isTimeToReinit()
        {
            if (currentIndex >= tokens.Count)
            {
                var diff = DateTime.Now - lastInitDateStamp;
                if (diff.TotalSeconds > 60 )
                    return true;
            }

            return false;
        }

        public bool IsNextTokenAvailable()
        {
            if (!isInitiated)
                init();
            if (isTimeToReinit())
                init();
            if (tokens == null || tokens.Count == 0)
                return false;
            if (currentIndex >= tokens.Count)
                return false;
            return true;
        }

        public Token FetchNextToken()
        {
            if (!isInitiated)
                init();
            if (isTimeToReinit())
                init();
            if (tokens == null || tokens.Count == 0)
                return null;
            if (currentIndex >= tokens.Count)
                return null;
            // Tokens come out in the order they were found: message by message, and within a
            // message all rutracker matches before animelayer ones.
            var token = tokens[currentIndex];
            currentIndex++;
            return token;
        }

    }
}

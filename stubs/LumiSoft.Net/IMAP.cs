// Stand-in for the LumiSoft.Net IMAP types that uTorrentRemote uses; NuGet does not serve LumiSoft.Net.
// The protocol work is handed on to MailKit by IMAP_Client.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LumiSoft.Net
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// A comma separated list of message numbers, such as "1,3,4"
    /// </summary>
    public class IMAP_SequenceSet
    {
        internal List<int> Numbers = new List<int>();

        public void Parse(string value)
        {
            // Ranges such as "1:3" throw FormatException here, unlike LumiSoft.Net, whose Parse
            // accepts IMAP ranges.
            Numbers = value.Split(',').Select(int.Parse).ToList();
        }
    }

    public enum IMAP_Flags_SetType
    {
        Add
    }

    [Flags]
    public enum IMAP_MessageFlags
    {
        Seen = MailKit.MessageFlags.Seen
    }

    public abstract class IMAP_Fetch_DataItem
    {
    }

    public class IMAP_Fetch_DataItem_Envelope : IMAP_Fetch_DataItem
    {
    }

    /// <summary>
    /// The whole message, fetched without setting \Seen
    /// </summary>
    public class IMAP_Fetch_DataItem_BodyPeek : IMAP_Fetch_DataItem
    {
    }

    public class IMAP_Envelope
    {
        internal IMAP_Envelope(MailKit.Envelope envelope)
        {
            From = envelope.From.Count > 0 ? envelope.From.ToString() : null;
            Subject = envelope.Subject;
        }

        /// <summary>
        /// The sender, or null when the message has none
        /// </summary>
        public string From { get; }

        public string Subject { get; }
    }
}

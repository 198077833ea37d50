/*
 * Wraps one command string. Equals compares the wrapped strings, and List.Contains uses it during
 * an IMAP scan to drop repeated tokens.
 */
using System;

namespace uTorrentRemote
{
    /// <summary>
    /// Defines a command token
    /// </summary>
    public class Token : IEquatable<Token>
    {
        string token;
        public Token(string token)
        {
            this.token = token;
        }

        public override string ToString()
        {
            return token;
        }

        #region IEquatable<Token> Members

        public bool Equals(Token other)
        {
            if (other.token == token)
                return true;

            return false;
        }



        #endregion
    }
}

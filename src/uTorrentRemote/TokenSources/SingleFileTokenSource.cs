/*
 * Feeds tokens from a text file, one per line, reading forward once. At end of file it reports no
 * more tokens, and Program then keeps sleeping.
 */
using System;
using System.IO;

namespace uTorrentRemote.TokenSources
{
    public class SingleFileTokenSource : ITokenSource, IDisposable
    {
        string filename = null;
        StreamReader rdr = null;
        ILog log = null;
        public SingleFileTokenSource(string filename, ILog log)
        {
            this.filename = filename;
            try
            {
                // If the file cannot be opened, the warning is logged and rdr stays null, which
                // makes IsNextTokenAvailable false forever.
                rdr = new StreamReader(File.Open(filename, FileMode.Open, FileAccess.Read));
            }
            catch (Exception e)
            {
                log.Write("Warning: " + e.Message);
            }
        }

        #region ITokenSource Members

        public bool IsNextTokenAvailable()
        {
            if (rdr != null)
            {
                return !rdr.EndOfStream;
            }

            return false;
        }

        public Token FetchNextToken()
        {
            // Each whole line becomes one token. Callers must check IsNextTokenAvailable first,
            // because rdr may be null or already at its end.
            return new Token(rdr.ReadLine());
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (rdr != null)
                rdr.Dispose();
        }

        #endregion
    }
}

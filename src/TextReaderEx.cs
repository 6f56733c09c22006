using System.IO;

namespace Microsoft.WebMatrix.Editor
{
    /// <summary>
    /// Length and Position count UTF-16 code units, so a surrogate pair counts as two.
    /// </summary>
    public abstract class TextReaderEx : TextReader
    {
        // Length and Position currently refer to UTF16 storage count; not actual character count
        // since UTF-8 can encodde a character using multiple bytes
        public abstract int Length
        {
            get;
        }

        public abstract int Position
        {
            get;
            set;
        }

        public abstract string Substring(int pos, int len);

        protected TextReaderEx()
        {
        }
    }
}

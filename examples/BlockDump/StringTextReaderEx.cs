/*
 * Reads a page held in a string: Position is a cursor that Read advances and Peek leaves alone,
 * while Length and Substring reach anywhere, whatever the cursor.
 */
namespace Microsoft.WebMatrix.Editor
{
    // the editor hands in a TextReaderEx over its text buffer; this one reads a string
    public class StringTextReaderEx : TextReaderEx
    {
        string _text;
        int _position;

        public StringTextReaderEx(string text)
        {
            _text = text;
            _position = 0;
        }

        public override int Length
        {
            get { return _text.Length; }
        }

        public override int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public override string Substring(int pos, int len)
        {
            return _text.Substring(pos, len);
        }

        public override int Peek()
        {
            // Past the end both Peek and Read give -1, and Read then leaves the position where it
            // is.
            return (_position < _text.Length) ? _text[_position] : -1;
        }

        public override int Read()
        {
            int c = Peek();
            if (c >= 0)
            {
                _position++;
            }
            return c;
        }
    }
}

// Stand-in for ASP.NET Web Pages' Razor parser (System.Web.Razor): the C# and VB code parsers.
using System.Web.Razor.Parser.SyntaxTree;

namespace System.Web.Razor.Parser
{
    // what both languages read after a transition: "(...)", and an identifier followed by any run of
    // ".name", "(...)" and "[...]"
    public abstract class CodeParser : ParserBase
    {
        string _quotes;
        char _escape;

        protected CodeParser(string quotes, char escape)
        {
            _quotes = quotes;
            _escape = escape;
        }

        protected override ParserBase OtherParser
        {
            get { return Context.MarkupParser; }
        }

        // reads one code construct from the current position
        public override void ParseBlock()
        {
            int pos = Context.Position;
            int end = ReadIdentifier(pos);
            if (ParseCodeBlock(Context.Source.Substring(pos, end - pos)))
            {
                return;
            }
            if (Context.CharAt(pos) == '(')
            {
                OutputBlock(pos + 1, FindEnd(pos, '(', ')'), 1);
            }
            else if (end > pos)
            {
                while (end >= 0)
                {
                    char c = Context.CharAt(end);
                    int nameEnd = (c == '.') ? ReadIdentifier(end + 1) : end;
                    if (nameEnd > end + 1)
                    {
                        end = nameEnd;
                    }
                    else if (c == '(' || c == '[')
                    {
                        end = FindEnd(end, c, (c == '(') ? ')' : ']');
                    }
                    else
                    {
                        break;
                    }
                }
                OutputCode(end);
            }
            else
            {
                Context.OnError("Expected code after \"@\"");
            }
        }

        // reads the language's own block at the current position, where the identifier stands; false when there is none
        protected abstract bool ParseCodeBlock(string identifier);

        protected int ReadIdentifier(int pos)
        {
            int end = pos;
            if (!char.IsDigit(Context.CharAt(pos)))
            {
                while (char.IsLetterOrDigit(Context.CharAt(end)) || Context.CharAt(end) == '_')
                {
                    end++;
                }
            }
            return end;
        }

        // the index past the close that matches the first open from pos, or -1; literals are skipped
        protected int FindEnd(int pos, char open, char close)
        {
            string source = Context.Source;
            int depth = 0;
            for (int i = pos; i < source.Length; i++)
            {
                char c = source[i];
                if (_quotes.IndexOf(c) >= 0)
                {
                    for (i++; i < source.Length && source[i] != c; i++)
                    {
                        if (source[i] == _escape)
                        {
                            i++;
                        }
                    }
                }
                else if (c == open)
                {
                    depth++;
                }
                else if (c == close && --depth == 0)
                {
                    return i + 1;
                }
            }
            return -1;
        }

        // code up to end; code that is not closed (end -1) runs to the end of the page
        protected void OutputCode(int end)
        {
            if (end < 0)
            {
                Context.Output(SpanKind.Code, Context.Source.Length);
                Context.OnError("The code block is not closed");
                return;
            }
            Context.Output(SpanKind.Code, end);
        }

        // MetaCode up to openEnd, Code, and MetaCode for the closeLength characters before end
        protected void OutputBlock(int openEnd, int end, int closeLength)
        {
            Context.Output(SpanKind.MetaCode, openEnd);
            OutputCode((end < 0) ? end : end - closeLength);
            Context.Output(SpanKind.MetaCode, end);
        }
    }

    public class CSharpCodeParser : CodeParser
    {
        static readonly string[] _keywords = { "if", "for", "foreach", "while", "switch", "using", "lock", "try" };

        public CSharpCodeParser()
            : base("\"'", '\\')
        {
        }

        // "{...}", or a keyword's statement through the '}' that closes its block
        protected override bool ParseCodeBlock(string identifier)
        {
            int pos = Context.Position;
            if (Context.CharAt(pos) == '{')
            {
                OutputBlock(pos + 1, FindEnd(pos, '{', '}'), 1);
            }
            else if (Array.IndexOf(_keywords, identifier) >= 0)
            {
                OutputCode(FindEnd(pos, '{', '}'));
            }
            else
            {
                return false;
            }
            return true;
        }
    }

    public class VBCodeParser : CodeParser
    {
        public VBCodeParser()
            : base("\"", '\0')
        {
        }

        // "Code ... End Code"
        protected override bool ParseCodeBlock(string identifier)
        {
            if (!string.Equals(identifier, "Code", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int codeEnd = Context.Position + identifier.Length;
            int close = Context.Source.IndexOf("End Code", codeEnd, StringComparison.OrdinalIgnoreCase);
            OutputBlock(codeEnd, (close < 0) ? -1 : close + "End Code".Length, "End Code".Length);
            return true;
        }
    }
}

// Stand-in for ASP.NET Web Pages' Razor parser (System.Web.Razor): the markup parsers.
using System.Web.Razor.Parser.SyntaxTree;

namespace System.Web.Razor.Parser
{
    public abstract class MarkupParser : ParserBase
    {
        protected override ParserBase OtherParser
        {
            get { return Context.CodeParser; }
        }
    }

    // reads the page as markup and hands each code transition to the code parser
    public class HtmlMarkupParser : MarkupParser
    {
        public override void ParseBlock()
        {
            int pos = Context.Position;
            while (pos < Context.Source.Length)
            {
                char next = Context.CharAt(pos + 1);
                if (Context.Source[pos] != '@' || (pos > 0 && char.IsLetterOrDigit(Context.Source[pos - 1])))
                {
                    // markup, or the '@' of an e-mail address
                    pos++;
                }
                else if (next == '@')
                {
                    // "@@" stays markup
                    pos += 2;
                }
                else
                {
                    Context.Output(SpanKind.Markup, pos);
                    Context.Output(SpanKind.Transition, pos + 1);
                    if (next == '*')
                    {
                        ParseComment();
                    }
                    else
                    {
                        OtherParser.ParseBlock();
                    }
                    pos = Context.Position;
                }
            }
            Context.Output(SpanKind.Markup, pos);
        }

        // "@* ... *@", read from the '*'
        void ParseComment()
        {
            int close = Context.Source.IndexOf("*@", Context.Position + 1, StringComparison.Ordinal);
            Context.Output(SpanKind.MetaCode, Context.Position + 1);
            if (close < 0)
            {
                Context.Output(SpanKind.Comment, Context.Source.Length);
                Context.OnError("The comment is not closed with \"*@\"");
                return;
            }
            Context.Output(SpanKind.Comment, close);
            Context.Output(SpanKind.MetaCode, close + 1);
            Context.Output(SpanKind.Transition, close + 2);
        }
    }
}

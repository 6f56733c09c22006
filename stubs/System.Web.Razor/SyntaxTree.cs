// Stand-in for ASP.NET Web Pages' Razor parser (System.Web.Razor): the spans a page is split into.
using System.Collections.Generic;

namespace System.Web.Razor.Parser.SyntaxTree
{
    public enum SpanKind
    {
        Transition,
        MetaCode,
        Comment,
        Code,
        Markup,
    }

    // a position in the page
    public class SourceLocation
    {
        public SourceLocation(int absoluteIndex)
        {
            AbsoluteIndex = absoluteIndex;
        }

        /// <summary>
        /// Only the absolute index here; Razor's SourceLocation also gives line and character
        /// indexes.
        /// </summary>
        public int AbsoluteIndex
        {
            get;
            private set;
        }
    }

    public class Span
    {
        public Span(SpanKind kind, int start, string content)
        {
            Kind = kind;
            Start = new SourceLocation(start);
            Content = content;
        }

        public SpanKind Kind
        {
            get;
            private set;
        }

        public SourceLocation Start
        {
            get;
            private set;
        }

        public string Content
        {
            get;
            private set;
        }
    }

    public class RazorError
    {
        public RazorError(string message)
        {
            Message = message;
        }

        public string Message
        {
            get;
            private set;
        }
    }

    // the parsed page: its spans in page order
    public class Block
    {
        List<Span> _spans;

        public Block(List<Span> spans)
        {
            _spans = spans;
        }

        /// <summary>
        /// Returns the list as stored; Razor's Block is a tree that Flatten walks.
        /// </summary>
        public IEnumerable<Span> Flatten()
        {
            return _spans;
        }
    }
}

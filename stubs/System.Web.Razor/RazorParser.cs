// Stand-in for ASP.NET Web Pages' Razor parser (System.Web.Razor): the parser, its context and its parsers' base.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Razor.Parser.SyntaxTree;

namespace System.Web.Razor.Parser
{
    public abstract class ParserBase
    {
        public ParserContext Context
        {
            get;
            set;
        }

        protected abstract ParserBase OtherParser
        {
            get;
        }

        public abstract void ParseBlock();
    }

    // the page being parsed, where the parsers are in it, and what they found
    public class ParserContext
    {
        public ParserContext(string source, ParserBase codeParser, MarkupParser markupParser)
        {
            Source = source;
            CodeParser = codeParser;
            MarkupParser = markupParser;
            Spans = new List<Span>();
            Errors = new List<RazorError>();
        }

        public string Source
        {
            get;
            private set;
        }

        public int Position
        {
            get;
            private set;
        }

        public ParserBase CodeParser
        {
            get;
            private set;
        }

        public MarkupParser MarkupParser
        {
            get;
            private set;
        }

        public List<Span> Spans
        {
            get;
            private set;
        }

        public List<RazorError> Errors
        {
            get;
            private set;
        }

        // the character at pos, or '\0' past the end of the page
        public char CharAt(int pos)
        {
            return (pos < Source.Length) ? Source[pos] : '\0';
        }

        // adds a span of the given kind from the current position up to end; nothing when end is not past it
        public void Output(SpanKind kind, int end)
        {
            if (end > Position)
            {
                Spans.Add(new Span(kind, Position, Source.Substring(Position, end - Position)));
                Position = end;
            }
        }

        public void OnError(string message)
        {
            Errors.Add(new RazorError(message));
        }
    }

    public class RazorParser
    {
        ParserBase _codeParser;
        MarkupParser _markupParser;

        public RazorParser(ParserBase codeParser, MarkupParser markupParser)
        {
            _codeParser = codeParser;
            _markupParser = markupParser;
        }

        public ParserResults Parse(TextReader input)
        {
            ParserContext context = new ParserContext(input.ReadToEnd(), _codeParser, _markupParser);
            _codeParser.Context = context;
            _markupParser.Context = context;
            _markupParser.ParseBlock();
            return new ParserResults(new Block(context.Spans), context.Errors);
        }

        // a task, not yet started, that parses and hands on each span, then each error
        public Task CreateParseTask(TextReader input, Action<Span> spanCallback, Action<RazorError> errorCallback,
                                    SynchronizationContext context, CancellationToken cancelToken)
        {
            return new Task(delegate
            {
                ParserResults results = Parse(input);
                foreach (Span span in results.Document.Flatten())
                {
                    HandOn(span, spanCallback, context, cancelToken);
                }
                foreach (RazorError error in results.ParserErrors)
                {
                    HandOn(error, errorCallback, context, cancelToken);
                }
            }, cancelToken);
        }

        static void HandOn<T>(T item, Action<T> callback, SynchronizationContext context, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            if (context != null)
            {
                context.Send(delegate { callback(item); }, null);
            }
            else
            {
                callback(item);
            }
        }
    }
}

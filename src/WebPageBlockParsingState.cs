/*
 * Collects the output of one parse run and turns it into blocks. Spans and error messages are
 * gathered only while Running is true. ConvertParseResults then maps them into the BlockList, and
 * OnPostParse drops the inputs the run used and clears Running. Each error is keyed by the end
 * offset of the last span seen when it arrived, so it can be attached to an Error block that
 * starts at that offset. Gaps between consecutive spans become Error blocks.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Razor;
using System.Web.Razor.Parser;
using System.Web.Razor.Parser.SyntaxTree;
using System.Threading;
using System.Threading.Tasks;


namespace Microsoft.WebMatrix.Editor
{
    // Fields and methods relevant to a parsing state
    class WebPageBlockParsingState
    {
        WebPageBlockParserFactory.CodeType _codeType;

        TextReaderEx _textReader;
        RazorParser _webPagesInlineParser;

        /// <summary>
        /// This maps a text offset to an error message; only the first message for a given offset
        /// is kept.
        /// </summary>
        Dictionary<int, string> _parseErrors;
        /// <summary>
        /// This is the end of the most recent span (start plus content length) and is used as the
        /// key for the next error.
        /// </summary>
        int _endOfLastResult;

        // Properties
        internal bool Running
        {
            get;
            private set;
        }

        internal BlockList BlockResults
        {
            get;
            private set;
        }

        internal List<Span> WebPagesInlineResults
        {
            get;
            private set;
        }

        internal Task BackgroundParsingTask
        {
            get;
            set;
        }

        internal Task BackgroundCompletionTask
        {
            get;
            set;
        }

        internal CancellationTokenSource CancelTokenSource
        {
            get;
            set;
        }

        internal SynchronizationContext SyncContextMainThread
        {
            get;
            set;
        }

        // Methods
        internal WebPageBlockParsingState(WebPageBlockParserFactory.CodeType codeType,
                                          RazorParser parser, 
                                          TextReaderEx text, 
                                          BlockList blockResults)
        {
            _codeType = codeType;
            _textReader = text;
            _webPagesInlineParser = parser;

            _parseErrors = new Dictionary<int, string>();
            _endOfLastResult = 0;

            BlockResults = blockResults;
            WebPagesInlineResults = new List<Span>();

            BackgroundParsingTask = null;
            BackgroundCompletionTask = null;
            CancelTokenSource = null;
            SyncContextMainThread = null;

            Running = false;
            // Clearing here empties the caller's list even if the parse later fails.
            // ConvertParseResults also relies on the list being empty, since it converts nothing
            // into a list that already has blocks.
            BlockResults.Clear();
        }

        internal void OnPreParse()
        {
            Running = true;
        }

        /// <summary>
        /// BlockResults and the collected spans are kept, so results stay readable. Only the
        /// inputs, the cancellation source (disposed here) and the task references are released.
        /// </summary>
        internal void OnPostParse()
        {
            _codeType = WebPageBlockParserFactory.CodeType.Invalid;

            _textReader = null;
            _webPagesInlineParser = null;
            _endOfLastResult = 0;

            if (CancelTokenSource != null)
            {
                CancelTokenSource.Dispose();
                CancelTokenSource = null;
            }
            BackgroundParsingTask = null;
            BackgroundCompletionTask = null;
            SyncContextMainThread = null;

            Running = false;
        }

        /// <summary>
        /// After this call, ConvertParseResults returns immediately because both lists are null.
        /// </summary>
        internal void DiscardParseResults()
        {
            BlockResults = null;
            WebPagesInlineResults = null;
        }

        internal void OnParsedSpan(Span ps)
        {
            if (ps != null)
            {
                // don't add to the results if parsing has been stopped
                if (!Running)
                    return;

                WebPagesInlineResults.Add(ps);
                _endOfLastResult = ps.Start.AbsoluteIndex + ps.Content.Length;
            }
        }

        internal void OnParserError(RazorError pe)
        {
            if (pe != null)
            {
                // don't add to the results, and just ignore, if parsing has been stopped
                if (!Running)
                    return;
 
                if (!_parseErrors.ContainsKey(_endOfLastResult))
                {
                    _parseErrors.Add(_endOfLastResult, pe.Message);
                }
            }
        }

        // produce the actual block types
        public void ConvertParseResults()
        {
            if (WebPagesInlineResults == null || BlockResults == null)
                return;

            // can't convert results, if they are already converted
            if (BlockResults.Count > 0)
                return;

            // Because endLastSpan starts at 0, text before the first span also becomes an Error
            // block. For example, spans at 0–5 and 8–12 produce an Error block from 5 to 8,
            // carrying the error recorded at offset 5 if there is one.
            int endLastSpan = 0;
            foreach (Span ps in WebPagesInlineResults)
            {
                int startSpan = ps.Start.AbsoluteIndex;
                int endSpan = startSpan + ps.Content.Length;

                Block.Type blockType = Block.Type.Invalid;

                // is there a gap between markups spans ?
                if (startSpan > endLastSpan)
                {
                    // Add can return an existing block that it merged this range into, so
                    // ErrorText is set on whatever block Add returns.
                    Block errorBlock = BlockResults.Add(Block.Type.Error, endLastSpan, startSpan);
                    if (_parseErrors != null && errorBlock != null && _parseErrors.ContainsKey(endLastSpan))
                        errorBlock.ErrorText = _parseErrors[endLastSpan];
                }
                endLastSpan = endSpan;

                // convert each span type into a block type
                switch (ps.Kind)
                {
                    case SpanKind.Transition:
                    case SpanKind.MetaCode:
                        // Transitions and meta code become Transition blocks only for inline C# or
                        // VB. For any other code type they are treated as HTML.
                        switch (_codeType)
                        {
                            case WebPageBlockParserFactory.CodeType.WebPagesInlineCS:
                            case WebPageBlockParserFactory.CodeType.WebPagesInlineVB:
                                blockType = Block.Type.Transition;
                                break;
                            default:
                                blockType = Block.Type.HTML;
                                break;
                        }
                        break;
                    case SpanKind.Code:
                        // For any other code type, code spans keep Invalid and are skipped below.
                        // They still advance endLastSpan, so no Error block covers them.
                        switch (_codeType)
                        {
                            case WebPageBlockParserFactory.CodeType.WebPagesInlineCS:
                                blockType = Block.Type.CSharp;
                                break;
                            case WebPageBlockParserFactory.CodeType.WebPagesInlineVB:
                                blockType = Block.Type.VBNet;
                                break;
                        }
                        break;
                    case SpanKind.Comment:
                        blockType = Block.Type.Comment;
                        break;

                    case SpanKind.Markup:
                        blockType = Block.Type.HTML;
                        break;
                }

                // Spans of unhandled kinds are skipped the same way. Adjacent spans of the same
                // block type end up merged into one block by BlockList.Add.
                if (blockType != Block.Type.Invalid)
                {
                    BlockResults.Add(blockType, startSpan, endSpan);
                }
            }
        }
    }
}

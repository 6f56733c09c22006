/*
 * Parses page text with the Razor parser and feeds its spans and errors into a
 * WebPageBlockParsingState, which turns them into blocks. ParseBlocks does this on the caller's
 * thread. ParseBlocksInBackground starts a parse task whose span and error callbacks add to the
 * stored state while it is Running. A continuation then converts the results and posts the finish
 * back to the captured synchronization context, which clears Running, raises the completion event
 * or discards the results. Only one background run is allowed at a time, and its results can be
 * read only after it has finished.
 */
using System;
using System.Web.Razor;
using System.Web.Razor.Parser;
using System.Web.Razor.Parser.SyntaxTree;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.WebMatrix.Editor
{
    /// <summary>
    /// Its ParseBlock consumes nothing, so for page kinds without inline code the Razor parser
    /// recognises only markup; OtherParser returns the markup parser.
    /// </summary>
    class NullCodeParser : ParserBase
    {
        protected override ParserBase OtherParser
        {
            get { return Context.MarkupParser; }
        }

        public override void ParseBlock()
        {
        }
    }

    class WebPageBlockParser : IWebPageBlockParser, IDisposable
    {
        /// <summary>
        /// This flag is set on the first access, so a failed creation (a null result or a
        /// TypeLoadException) is not retried on every parse.
        /// </summary>
        bool _triedCreateParser;
        RazorParser _webPagesInlineParser;
        WebPageBlockParserFactory.CodeType _codeType;

        /// <summary>
        /// This holds the state of the running or most recently finished background parse, or null
        /// when there is none. Finished results stay here until they are discarded.
        /// </summary>
        WebPageBlockParsingState _backgroundParseState;
        EventHandler _backgroundParseCompleteEvent;

        internal WebPageBlockParser(WebPageBlockParserFactory.CodeType codeType)
        {
            _triedCreateParser = false;
            _webPagesInlineParser = null;
            _codeType = codeType;

            _backgroundParseState = null;
            _backgroundParseCompleteEvent = null;
        }

        /// <summary>
        /// This only signals cancellation through the token and does not wait for the task. Because
        /// the event delegate is cleared, a completion that arrives later raises no event.
        /// </summary>
        public void Dispose()
        {
            if (this.IsParsingInBackground)
            {
                if (_backgroundParseState.CancelTokenSource != null)
                    _backgroundParseState.CancelTokenSource.Cancel();
            }

            _webPagesInlineParser = null;
            _backgroundParseCompleteEvent = null;
        }

        public bool IsParsingInBackground
        {
            get { return (_backgroundParseState != null && _backgroundParseState.Running); }
        }

        /// <summary>
        /// Results are handed out only after the run has finished (Running is false). They are null
        /// while parsing, or once the results have been discarded.
        /// </summary>
        public BlockList BackgroundParseResults
        {
            get
            {
                if (_backgroundParseState != null && !_backgroundParseState.Running)
                    return _backgroundParseState.BlockResults;
                return null;
            }
        }

        /// <summary>
        /// Only a finished run can be discarded. While a parse is running, this call does nothing.
        /// </summary>
        public void DiscardBackgroundParseResults()
        {
            if (_backgroundParseState != null && !_backgroundParseState.Running)
            {
                _backgroundParseState.DiscardParseResults();
                _backgroundParseState = null;
            }
        }

        public WebPageBlockParserFactory.CodeType CodeType
        {
            get { return _codeType; }
        }

        RazorParser WebPagesInlineParser
        {
            get
            {
                if (_webPagesInlineParser == null && !_triedCreateParser)
                {
                    _triedCreateParser = true;
                    try
                    {
                        _webPagesInlineParser = this.CreateWebPagesInlineParser();
                    }
                    catch (TypeLoadException)
                    {
                        _webPagesInlineParser = null;
                    }
                }
                return _webPagesInlineParser;
            }
        }

        RazorParser CreateWebPagesInlineParser()
        {
            RazorParser parser = null;
            ParserBase codeParser = null;
            MarkupParser markupParser = null;

            // Inline C# and VB get a real code parser. The other kinds get NullCodeParser, so only
            // markup is parsed. Invalid leaves codeParser null, so null is returned and both parse
            // methods return without doing any work.
            switch (_codeType)
            {
                case WebPageBlockParserFactory.CodeType.WebPagesInlineCS:
                    codeParser = new CSharpCodeParser();
                    break;
                case WebPageBlockParserFactory.CodeType.WebPagesInlineVB:
                    codeParser = new VBCodeParser();
                    break;
                case WebPageBlockParserFactory.CodeType.NoCode:
                case WebPageBlockParserFactory.CodeType.AspNetCS:
                case WebPageBlockParserFactory.CodeType.AspNetVB:
                    codeParser = new NullCodeParser();
                    break;
            }
            if (codeParser != null)
            {
                HtmlMarkupParser markupParserHtml = new HtmlMarkupParser();
                markupParser = markupParserHtml;
            }
            if (markupParser != null)
            {
                parser = new RazorParser(codeParser, markupParser);
            }

            return parser;
        }

        /// <summary>
        /// The state's constructor clears the target list. OnPreParse must run first because the
        /// state ignores spans and errors while it is not Running. The method returns without doing
        /// anything if a background parse is in progress.
        /// </summary>
        public void ParseBlocks(TextReaderEx text, BlockList blocks)
        {
            if (text == null || blocks == null || this.WebPagesInlineParser == null || IsParsingInBackground)
                return;

            WebPageBlockParsingState parseState = new WebPageBlockParsingState(_codeType, this.WebPagesInlineParser, text, blocks);

            parseState.OnPreParse();

            try
            {
                ParserResults results = this.WebPagesInlineParser.Parse(text);

                foreach (Span span in results.Document.Flatten())
                {
                    parseState.OnParsedSpan(span);
                }

                foreach (RazorError error in results.ParserErrors)
                {
                    parseState.OnParserError(error);
                }
            }
            catch (Exception)
            {
                // On any exception, conversion is skipped, so the target list stays empty.
                return;
            }

            parseState.ConvertParseResults();
            parseState.OnPostParse();
        }

        /// <summary>
        /// If a run is already going, the method returns. Otherwise it first drops any finished
        /// results that were never taken. The state is stored and set Running before Start, so that
        /// the span and error callbacks on the parse task find it. The continuation runs once the
        /// parse task ends, whether it completed, faulted or was cancelled.
        /// </summary>
        public void ParseBlocksInBackground(TextReaderEx text, BlockList blocks)
        {
            if (text == null || blocks == null || this.WebPagesInlineParser == null || IsParsingInBackground)
                return;

            DiscardBackgroundParseResults();

            WebPageBlockParsingState parseState = new WebPageBlockParsingState(_codeType, this.WebPagesInlineParser, text, blocks);
            _backgroundParseState = parseState;

            Action<Span> actionParsedSpan = new Action<Span>(this.OnBackgroundParsedSpan);
            Action<RazorError> actionParserError = new Action<RazorError>(this.OnBackgroundParserError);
            Action<Task> actionParseComplete = new Action<Task>(this.OnBackgroundParseComplete);

            parseState.CancelTokenSource = new CancellationTokenSource();
            // The finish can be posted back only if a context was captured here; with no context,
            // OnBackgroundParseComplete does not forward completion.
            parseState.SyncContextMainThread = SynchronizationContext.Current;
            parseState.BackgroundParsingTask = this.WebPagesInlineParser.CreateParseTask(text, actionParsedSpan, actionParserError, null, parseState.CancelTokenSource.Token);
            parseState.BackgroundCompletionTask = parseState.BackgroundParsingTask.ContinueWith(actionParseComplete);

            parseState.OnPreParse();
            parseState.BackgroundParsingTask.Start();
        }

        void OnBackgroundParsedSpan(Span ps)
        {
            if (_backgroundParseState != null && _backgroundParseState.Running)
            {
                _backgroundParseState.OnParsedSpan(ps);
            }
        }

        void OnBackgroundParserError(RazorError pe)
        {
            if (_backgroundParseState != null && _backgroundParseState.Running)
            {
                _backgroundParseState.OnParserError(pe);
            }
        }

        /// <summary>
        /// This runs on the continuation's thread, so the conversion into blocks happens off the
        /// caller's thread before the rest is posted to the captured context.
        /// </summary>
        void OnBackgroundParseComplete(Task parseTask)
        {
            if (_backgroundParseState != null && _backgroundParseState.Running)
            {
                if (_backgroundParseState.SyncContextMainThread != null && parseTask != null)
                {
                    _backgroundParseState.ConvertParseResults();
                    SendOrPostCallback cb = new SendOrPostCallback(this.OnBackgroundParseCompleteMainThread);
                    _backgroundParseState.SyncContextMainThread.Post(cb, parseTask);
                }
            }
        }

        /// <summary>
        /// This runs on the captured context. OnPostParse clears Running, which makes
        /// BackgroundParseResults readable. The event fires only if the task was neither cancelled
        /// nor faulted; otherwise the results are discarded and the state is set to null.
        /// </summary>
        void OnBackgroundParseCompleteMainThread(object context)
        {
            Task parseTask = context as Task;
            if (_backgroundParseState != null)
            {
                bool parseSucceeded = (parseTask != null
                                       && !parseTask.IsCanceled
                                       && !parseTask.IsFaulted);
                if (parseTask != null && parseTask.IsFaulted)
                {
                    AggregateException aggregate = parseTask.Exception;
                }
                _backgroundParseState.OnPostParse();

                if (parseSucceeded)
                {
                    if (_backgroundParseCompleteEvent != null)
                    {
                        _backgroundParseCompleteEvent(this, new EventArgs());
                    }
                }
                else
                {
                    this.DiscardBackgroundParseResults();
                }
            }
        }

        public event EventHandler BackgroundParseComplete 
        {
            add { _backgroundParseCompleteEvent += value; }
            remove { _backgroundParseCompleteEvent -= value; }
        }

        // Not required since we are not using a custom code generator
        public bool DebuggingMode
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
    }
}

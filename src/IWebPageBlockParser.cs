/*
 * Defines a parser that fills a BlockList from page text. It can parse at once, or run on a
 * background task whose finished results are held until they are taken or discarded, with an event
 * raised when the run completes.
 */
using System;

namespace Microsoft.WebMatrix.Editor
{
    public interface IWebPageBlockParser
    {
        WebPageBlockParserFactory.CodeType CodeType
        {
            get;
        }

        void ParseBlocks(TextReaderEx text, BlockList blocks);

        void ParseBlocksInBackground(TextReaderEx text, BlockList blocks);

        bool IsParsingInBackground
        {
            get;
        }

        BlockList BackgroundParseResults
        {
            get;
        }

        void DiscardBackgroundParseResults();

        event EventHandler BackgroundParseComplete;

        // Not required since we are not using a custom code generator
        bool DebuggingMode
        {
            get;
            set;
        }
    }
}

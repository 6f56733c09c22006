/*
 * Command-line tool that reads a page file, parses it as C# or VB Web Pages code with the
 * factory's block parser, and prints one line per block with that block's text. Without
 * --background it parses on this thread; with it, it starts a background parse, blocks until the
 * completion event fires, and then uses the parser's results in place of the list it passed in.
 */
using System;
using System.IO;
using System.Threading;

namespace Microsoft.WebMatrix.Editor
{
    // plays the editor's part: parses a page file into blocks and prints them
    class Program
    {
        static int Main(string[] args)
        {
            WebPageBlockParserFactory.CodeType codeType = WebPageBlockParserFactory.CodeType.Invalid;
            if (args.Length > 0 && args[0] == "cs")
            {
                codeType = WebPageBlockParserFactory.CodeType.WebPagesInlineCS;
            }
            else if (args.Length > 0 && args[0] == "vb")
            {
                codeType = WebPageBlockParserFactory.CodeType.WebPagesInlineVB;
            }
            // Length is checked before args[1] is read, so a single argument gives the usage text,
            // not an exception.
            if (codeType == WebPageBlockParserFactory.CodeType.Invalid || args.Length < 2 || !File.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: BlockDump cs|vb FILE [--background]");
                return 1;
            }

            StringTextReaderEx text = new StringTextReaderEx(File.ReadAllText(args[1]));
            IWebPageBlockParser parser = WebPageBlockParserFactory.CreateBlockParser(codeType);
            BlockList blocks = new BlockList();
            if (args.Length > 2 && args[2] == "--background")
            {
                // the editor's main thread has a SynchronizationContext; this one runs callbacks on the thread pool
                ManualResetEventSlim complete = new ManualResetEventSlim(false);
                // Set as current before the parse starts, so the completion posted through it can
                // reach Set while this thread is blocked in Wait.
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                parser.BackgroundParseComplete += delegate { complete.Set(); };
                parser.ParseBlocksInBackground(text, blocks);
                complete.Wait();
                blocks = parser.BackgroundParseResults;
            }
            else
            {
                parser.ParseBlocks(text, blocks);
            }

            foreach (Block block in blocks)
            {
                string blockText = text.Substring(block.Start, block.Length);
                // Escaping CR and LF keeps each block on one output line after its "Block(type,
                // start, end)" text.
                Console.WriteLine("{0} {1}", block, blockText.Replace("\r", "\\r").Replace("\n", "\\n"));
            }
            return 0;
        }
    }
}

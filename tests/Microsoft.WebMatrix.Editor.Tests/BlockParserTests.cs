/*
 * Tests the block parsers from WebPageBlockParserFactory: which code types get one, how a page is
 * split into BlockList entries, and how a background parse reports back. Razor's spans become
 * blocks by kind, with transition and meta-code marks both shown as Transition and same-type
 * neighbours merged. HeldSynchronizationContext queues whatever is posted so a test can look at
 * the parser mid-parse and then run the completion on its own thread; GatedTextReaderEx holds
 * reading until the test opens it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Microsoft.WebMatrix.Editor.Tests
{
    public class BlockParserTests
    {
        // a caller's context that holds posted callbacks until the test runs them
        class HeldSynchronizationContext : SynchronizationContext
        {
            /// <summary>
            /// A thread-safe queue, since the parser posts from its worker thread while the test
            /// takes on its own.
            /// </summary>
            BlockingCollection<Action> _posted = new BlockingCollection<Action>();

            /// <summary>
            /// Only Post is held; Send is left to the base class, which runs the callback at once
            /// on the calling thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                _posted.Add(delegate { d(state); });
            }

            public Action TakePosted()
            {
                Action posted;
                // Waits up to ten seconds, so a missing post fails the test instead of hanging it.
                Assert.True(_posted.TryTake(out posted, 10000));
                return posted;
            }
        }

        // a text whose reading waits until the test opens the gate
        class GatedTextReaderEx : StringTextReaderEx
        {
            public ManualResetEventSlim Gate = new ManualResetEventSlim(false);

            public GatedTextReaderEx(string text)
                : base(text)
            {
            }

            /// <summary>
            /// Only Read waits on the gate; Peek, Length and Substring do not.
            /// </summary>
            public override int Read()
            {
                Gate.Wait();
                return base.Read();
            }
        }

        static IWebPageBlockParser Create(WebPageBlockParserFactory.CodeType codeType)
        {
            return WebPageBlockParserFactory.CreateBlockParser(codeType);
        }

        static string Dump(BlockList blocks, string text)
        {
            List<string> parts = new List<string>();
            foreach (Block block in blocks)
            {
                parts.Add(block.BlockType + ":" + text.Substring(block.Start, block.Length));
            }
            return string.Join("|", parts);
        }

        static void RunOnContext(HeldSynchronizationContext context, Action test)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            // Installed as current so the parser captures it; the previous context is put back
            // even if an assertion throws.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                test();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void FactoryGivesParsersOnlyForWebPagesInlineCode()
        {
            // Only the two Web Pages inline types give a parser, which reports its type back; the
            // others give null.
            Assert.Equal(WebPageBlockParserFactory.CodeType.WebPagesInlineCS,
                         Create(WebPageBlockParserFactory.CodeType.WebPagesInlineCS).CodeType);
            Assert.Equal(WebPageBlockParserFactory.CodeType.WebPagesInlineVB,
                         Create(WebPageBlockParserFactory.CodeType.WebPagesInlineVB).CodeType);
            Assert.Null(Create(WebPageBlockParserFactory.CodeType.Invalid));
            Assert.Null(Create(WebPageBlockParserFactory.CodeType.NoCode));
            Assert.Null(Create(WebPageBlockParserFactory.CodeType.AspNetCS));
            Assert.Null(Create(WebPageBlockParserFactory.CodeType.AspNetVB));
        }

        [Fact]
        public void ParseBlocksSplitsEachPageIntoMergedBlocks()
        {
            IWebPageBlockParser parser = Create(WebPageBlockParserFactory.CodeType.WebPagesInlineCS);
            BlockList blocks = new BlockList();
            string page = "<p>@name @{ var a = 1; }@(a)@*c*@</p>";
            parser.ParseBlocks(new StringTextReaderEx(page), blocks);
            // Transition and MetaCode spans both become Transition blocks and merge where they
            // meet, giving "}@(" from the close of the code block, the next '@' and the open
            // parenthesis.
            Assert.Equal("HTML:<p>|Transition:@|CSharp:name|HTML: |Transition:@{|CSharp: var a = 1; |Transition:}@(|"
                         + "CSharp:a|Transition:)@*|Comment:c|Transition:*@|HTML:</p>", Dump(blocks, page));
            // ToString gives type, start and end: "name" runs from 4 to 8.
            Assert.Equal("Block(CSharp, 4, 8)", blocks[2].ToString());

            page = "<b>@x</b>";
            // Parsing a shorter page into the same list leaves only that page's blocks.
            parser.ParseBlocks(new StringTextReaderEx(page), blocks);
            Assert.Equal("HTML:<b>|Transition:@|CSharp:x|HTML:</b>", Dump(blocks, page));

            page = "@Code x End Code<i>@y</i>";
            // In VB, "@" and "Code" merge into one Transition, "End Code" is another, and code
            // becomes VBNet.
            Create(WebPageBlockParserFactory.CodeType.WebPagesInlineVB).ParseBlocks(new StringTextReaderEx(page), blocks);
            Assert.Equal("Transition:@Code|VBNet: x |Transition:End Code|HTML:<i>|Transition:@|VBNet:y|HTML:</i>",
                         Dump(blocks, page));
        }

        [Fact]
        public void ParseBlocksWithNullTextOrListDoesNothing()
        {
            IWebPageBlockParser parser = Create(WebPageBlockParserFactory.CodeType.WebPagesInlineCS);
            BlockList blocks = new BlockList();
            blocks.Add(Block.Type.Comment, 0, 5);
            parser.ParseBlocks(null, blocks);
            parser.ParseBlocks(new StringTextReaderEx("@x"), null);
            // Null text or a null list returns without throwing, and the list keeps its block.
            Assert.Equal("Block(Comment, 0, 5)", Assert.Single(blocks).ToString());
        }

        [Fact]
        public void ParseBlocksInBackgroundCompletesThroughTheCallersContext()
        {
            HeldSynchronizationContext context = new HeldSynchronizationContext();
            RunOnContext(context, delegate
            {
                IWebPageBlockParser parser = Create(WebPageBlockParserFactory.CodeType.WebPagesInlineCS);
                int completed = 0;
                parser.BackgroundParseComplete += delegate { completed++; };
                parser.ParseBlocksInBackground(new StringTextReaderEx("<p>@x</p>"), new BlockList());
                // The completion is posted to the caller's context and held here, so the checks
                // below see the parse as still running.
                Action posted = context.TakePosted();

                Assert.True(parser.IsParsingInBackground);
                Assert.Null(parser.BackgroundParseResults);
                BlockList other = new BlockList();
                other.Add(Block.Type.Comment, 0, 5);
                // A plain parse while one runs in the background does nothing, leaving other with
                // only its Comment.
                parser.ParseBlocks(new StringTextReaderEx("x"), other);
                Assert.Equal("Block(Comment, 0, 5)", Assert.Single(other).ToString());

                // Running the posted completion on this thread raises BackgroundParseComplete once
                // and hands over the results.
                posted();
                Assert.Equal(1, completed);
                Assert.False(parser.IsParsingInBackground);
                Assert.Equal("HTML:<p>|Transition:@|CSharp:x|HTML:</p>", Dump(parser.BackgroundParseResults, "<p>@x</p>"));
                parser.DiscardBackgroundParseResults();
                Assert.Null(parser.BackgroundParseResults);
            });
        }

        [Fact]
        public void DisposeCancelsABackgroundParse()
        {
            HeldSynchronizationContext context = new HeldSynchronizationContext();
            RunOnContext(context, delegate
            {
                IWebPageBlockParser parser = Create(WebPageBlockParserFactory.CodeType.WebPagesInlineCS);
                GatedTextReaderEx text = new GatedTextReaderEx("<p>@x</p>");
                parser.ParseBlocksInBackground(text, new BlockList());
                ((IDisposable)parser).Dispose();
                // The gate opens only after Dispose, so any Read the parse makes is still waiting
                // when Dispose runs.
                text.Gate.Set();

                // A completion is still posted; running it leaves the parser idle with no results.
                context.TakePosted()();
                Assert.False(parser.IsParsingInBackground);
                Assert.Null(parser.BackgroundParseResults);
            });
        }
    }
}

/*
 * Tests BlockList, the ordered list of typed blocks with start and end offsets: how Add splits,
 * trims and merges blocks, how AdjustBlocks moves them for an edit and in which order they are
 * told, how Clear and TrimAfter cut the list, and how the dirty range records changes. The
 * recording classes log each notification into one shared list so the order of calls can be
 * compared, and Make lays out adjacent blocks ten characters long.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Microsoft.WebMatrix.Editor.Tests
{
    public class BlockListTests
    {
        // a block that may grow at its end and records the On... calls it gets
        class RecordingBlock : Block
        {
            /// <summary>
            /// Shared with the list's Log, so the calls on all blocks land in one ordered list.
            /// </summary>
            List<string> _log;

            public RecordingBlock(Type type, int start, int end, List<string> log)
                : base(type, start, end)
            {
                _log = log;
            }

            /// <summary>
            /// Always true, so here the list's own AllowExpandAtEnd decides; the plain Block in
            /// AdjustBlocksGrowsABlockAtItsEndOnlyWhereTheListAndTheBlockAllowIt does not grow.
            /// </summary>
            public override bool AllowExpandAtEnd
            {
                get { return true; }
            }

            public override void OnRemoving(BlockList list)
            {
                _log.Add(BlockType + " Removing");
            }

            public override void OnDeletingText(BlockList list, int startText, int deleteLength)
            {
                _log.Add(BlockType + " Deleting " + startText + " " + deleteLength);
            }

            public override void OnInsertingText(BlockList list, int startText, int insertedLength, string text)
            {
                _log.Add(BlockType + " Inserting " + startText + " " + insertedLength + " " + text);
            }

            public override void OnExpandingText(BlockList list, int textLength, string text)
            {
                _log.Add(BlockType + " Expanding " + textLength + " " + text);
            }

            public override void OnMerging(BlockList list, Block nextBlock)
            {
                _log.Add(BlockType + " Merging " + nextBlock.BlockType);
            }

            public override void OnShifting(BlockList list, int shift)
            {
                _log.Add(BlockType + " Shifting " + shift);
            }
        }

        // a list that holds only recording blocks
        class RecordingBlockList : BlockList
        {
            public List<string> Log = new List<string>();

            /// <summary>
            /// Each block the list creates from a type records into this list's Log.
            /// </summary>
            public override Block NewBlock(Block.Type type, int start, int end)
            {
                return new RecordingBlock(type, start, end, Log);
            }

            protected override System.Type RequiredBlockType
            {
                get { return typeof(RecordingBlock); }
            }
        }

        // blocks "HTML 0-10|CSharp 10-20|..." of the given types, each ten long
        static T Make<T>(T blocks, params Block.Type[] types) where T : BlockList
        {
            // Block i spans i*10 to i*10+10, so three types give 0-10, 10-20 and 20-30.
            for (int i = 0; i < types.Length; i++)
            {
                blocks.Add(types[i], i * 10, i * 10 + 10);
            }
            return blocks;
        }

        static string Dump(BlockList blocks)
        {
            List<string> parts = new List<string>();
            foreach (Block block in blocks)
            {
                parts.Add(block.BlockType + " " + block.Start + "-" + block.End);
            }
            return string.Join("|", parts);
        }

        const Block.Type HTML = Block.Type.HTML;
        const Block.Type CSharp = Block.Type.CSharp;

        [Fact]
        public void AdjustBlocksGrowsTheBlockThatHoldsAnInsertAndShiftsTheRest()
        {
            RecordingBlockList blocks = Make(new RecordingBlockList(), HTML, CSharp);
            // Drops what Make's adds logged, so only this edit's calls are compared.
            blocks.Log.Clear();
            blocks.AdjustBlocks(5, 0, 3, "abc");
            Assert.Equal("HTML 0-13|CSharp 13-23", Dump(blocks));
            // The block after the edit is shifted before the block holding it hears of the insert.
            Assert.Equal("CSharp Shifting 3|HTML Inserting 5 3 abc", string.Join("|", blocks.Log));
        }

        [Fact]
        public void AdjustBlocksDeleteShrinksRemovesAndMergesTheBlocksThatMeet()
        {
            RecordingBlockList blocks = Make(new RecordingBlockList(), HTML, CSharp, HTML, CSharp);
            blocks.Log.Clear();
            // Deleting 5-25 from HTML 0-10, CSharp 10-20, HTML 20-30, CSharp 30-40 leaves HTML
            // 0-5, removes CSharp, keeps 25-30 of the second HTML and moves it back 20 to 5-10,
            // moves the last CSharp to 10-20, then merges the two HTML blocks meeting at 5.
            blocks.AdjustBlocks(5, 20, 0, "");
            Assert.Equal("HTML 0-10|CSharp 10-20", Dump(blocks));
            // Blocks hear of deletions at their old offsets, then of shifts, and the merge comes
            // last.
            Assert.Equal("HTML Deleting 5 5|CSharp Removing|HTML Deleting 20 5|HTML Shifting -20|CSharp Shifting -20|"
                         + "HTML Merging HTML|HTML Removing", string.Join("|", blocks.Log));
        }

        [Fact]
        public void AdjustBlocksGrowsABlockAtItsEndOnlyWhereTheListAndTheBlockAllowIt()
        {
            RecordingBlockList blocks = Make(new RecordingBlockList(), HTML);
            // An insert at 10, the block's end, leaves it unchanged while the list does not allow
            // growth there.
            blocks.AdjustBlocks(10, 0, 2, "xy");
            Assert.Equal("HTML 0-10", Dump(blocks));

            blocks.AllowExpandAtEnd = true;
            blocks.Log.Clear();
            // With list and block both allowing it, the block grows to 0-12 with one Expanding
            // call.
            blocks.AdjustBlocks(10, 0, 2, "xy");
            Assert.Equal("HTML 0-12", Dump(blocks));
            Assert.Equal("HTML Expanding 2 xy", Assert.Single(blocks.Log));

            BlockList plain = Make(new BlockList(), HTML);
            plain.AllowExpandAtEnd = true;
            plain.AdjustBlocks(10, 0, 2, "xy");
            Assert.Equal("HTML 0-10", Dump(plain));
        }

        [Fact]
        public void AddSplitsTheBlockItFallsInside()
        {
            BlockList blocks = new BlockList();
            blocks.Add(HTML, 0, 30);
            // CSharp 10-20 lands inside HTML 0-30, which is cut into 0-10 and 20-30 around it.
            Block added = blocks.Add(CSharp, 10, 20);
            Assert.Equal("HTML 0-10|CSharp 10-20|HTML 20-30", Dump(blocks));
            Assert.Same(added, blocks[1]);
        }

        [Fact]
        public void AddTrimsOverlappedBlocksAndRemovesCoveredOnes()
        {
            BlockList blocks = Make(new BlockList(), HTML, CSharp, HTML);
            // Comment 5-25 trims the outer HTML blocks to 0-5 and 25-30 and removes the covered
            // CSharp.
            blocks.Add(Block.Type.Comment, 5, 25);
            Assert.Equal("HTML 0-5|Comment 5-25|HTML 25-30", Dump(blocks));
        }

        [Fact]
        public void AddMergesSameTypeBlocksThatMeetOrOverlap()
        {
            BlockList blocks = Make(new BlockList(), HTML, CSharp);
            // HTML 5-15 overlaps HTML 0-10, so that block grows to 0-15 and is returned, and
            // CSharp shrinks to 15-20.
            Block merged = blocks.Add(HTML, 5, 15);
            Assert.Equal("HTML 0-15|CSharp 15-20", Dump(blocks));
            Assert.Same(blocks[0], merged);

            blocks.Add(CSharp, 20, 25);
            Assert.Equal("HTML 0-15|CSharp 15-25", Dump(blocks));

            // a block that one of its type already covers is not added
            Assert.Same(merged, blocks.Add(HTML, 5, 10));
            Assert.Same(merged, blocks.Add(HTML, 0, 5));
            Assert.Equal("HTML 0-15|CSharp 15-25", Dump(blocks));
        }

        [Fact]
        public void SubclassRefusesOtherBlockClassesAndMakesItsOwn()
        {
            RecordingBlockList blocks = new RecordingBlockList();
            blocks.Add(new Block(HTML, 0, 5));
            Assert.Equal(0, blocks.Count);
            Assert.IsType<RecordingBlock>(blocks.Add(HTML, 0, 5));
            Assert.Equal("HTML 0-5", Dump(blocks));
        }

        [Fact]
        public void ClearRangeTrimsAndRemovesBlocks()
        {
            BlockList blocks = Make(new BlockList(), HTML, CSharp, HTML);
            // Clear cuts the HTML blocks back to 0-5 and 25-30 without moving or merging them; an
            // empty range changes nothing and gives false.
            Assert.True(blocks.Clear(5, 25));
            Assert.Equal("HTML 0-5|HTML 25-30", Dump(blocks));
            Assert.False(blocks.Clear(7, 7));

            blocks = Make(new BlockList(), HTML, CSharp, HTML);
            Assert.True(blocks.Clear(10, 20));
            Assert.Equal("HTML 0-10|HTML 20-30", Dump(blocks));
        }

        [Fact]
        public void TrimAfterAndClearRemoveTheEnd()
        {
            RecordingBlockList blocks = Make(new RecordingBlockList(), HTML, CSharp, HTML);
            // Keeps what lies before 15, cutting CSharp to 10-15 and dropping HTML 20-30; a second
            // call finds nothing to cut and gives false.
            Assert.True(blocks.TrimAfter(15));
            Assert.Equal("HTML 0-10|CSharp 10-15", Dump(blocks));
            Assert.False(blocks.TrimAfter(15));

            blocks.Log.Clear();
            blocks.Clear();
            Assert.Equal(0, blocks.Count);
            Assert.Equal("HTML Removing|CSharp Removing", string.Join("|", blocks.Log));
        }

        [Fact]
        public void BlockListDirtyRangeWidensWithChangesAndResetsWhenClean()
        {
            BlockList blocks = new BlockList();
            blocks.Add(HTML, 5, 10);
            blocks.Add(CSharp, 20, 30);
            // Each add widens the dirty range, here to cover 5 through 30.
            Assert.Equal(5, blocks.StartDirty);
            Assert.Equal(30, blocks.EndDirty);

            blocks.MarkClean();
            Assert.Equal(0, blocks.StartDirty);
            Assert.Equal(0, blocks.EndDirty);

            blocks.Clear(20, 30);
            blocks.MarkDirty(12, 14);
            Assert.Equal(12, blocks.StartDirty);
            // Clear marked 20-30 dirty, and MarkDirty widens the range to take in 12-14.
            Assert.Equal(30, blocks.EndDirty);

            blocks.MarkClean();
            blocks.AdjustBlocks(7, 0, 3, "abc");
            // After an insert of three at 7, only the inserted text 7-10 is dirty.
            Assert.Equal(7, blocks.StartDirty);
            Assert.Equal(10, blocks.EndDirty);
        }

        [Fact]
        public void DirtyRangeAdjustTracksTheTotalEdit()
        {
            DirtyRange range = new DirtyRange(100);
            // Replacing 5 characters at 10 with 3 makes 10 to 13, the new text, dirty.
            range.Adjust(10, 5, 3);
            Assert.Equal(10, range.TotalAdjustStart);
            Assert.Equal(13, range.EndDirty);
            Assert.Equal(5, range.TotalAdjustDelete);
            Assert.Equal(3, range.TotalAdjustInsert);

            // an insert after the range widens it
            range.Adjust(20, 0, 4);
            // Taken as one replacement from 10, the new text is 10-24, so 14 inserted; the net
            // change is -2 + 4 = +2, so 14 - 2 = 12 deleted.
            Assert.Equal(24, range.EndDirty);
            Assert.Equal(12, range.TotalAdjustDelete);
            Assert.Equal(14, range.TotalAdjustInsert);

            // a delete across the range's end cuts it back to the edit
            range.MarkClean();
            range.MarkDirty(10, 13);
            // Deleting 12-16 cuts the range 10-13 back to 10-12: 2 inserted, and with a net change
            // of -4, 6 deleted.
            range.Adjust(12, 4, 0);
            Assert.Equal(10, range.StartDirty);
            Assert.Equal(12, range.EndDirty);
            Assert.Equal(6, range.TotalAdjustDelete);
            Assert.Equal(2, range.TotalAdjustInsert);

            range.MarkClean(50);
            Assert.True(range.IsClean);
            range.Adjust(0, 0, 1);
            Assert.Equal(0, range.TotalAdjustDelete);
            Assert.Equal(1, range.TotalAdjustInsert);
        }

        [Fact]
        public void FindAndWalkBlocks()
        {
            BlockList blocks = Make(new BlockList(), HTML, CSharp, HTML);
            Block csharp = blocks[1];
            Assert.Equal(1, blocks.IndexOf(csharp));
            // IndexOf matches the instance, so an equal-looking new block gives -1.
            Assert.Equal(-1, blocks.IndexOf(new Block(CSharp, 10, 20)));
            Assert.Equal(-1, blocks.IndexOf(null));
            Assert.Contains(csharp, blocks);

            Block[] copy = new Block[4];
            blocks.CopyTo(copy, 1);
            Assert.Same(csharp, copy[2]);

            // Remove gives true and leaves the two HTML blocks in place, unmerged.
            Assert.True(blocks.Remove(csharp));
            Assert.DoesNotContain(csharp, blocks);
            Assert.Equal("HTML 0-10|HTML 20-30", Dump(blocks));
        }
    }
}

using System;
using System.Collections.Generic;

namespace Microsoft.WebMatrix.Editor
{
    /// <summary>
    /// Keeps blocks sorted by Start and not overlapping. Add and AdjustBlocks fuse touching blocks
    /// of the same type, so two neighbours of one type never touch after those calls.
    /// </summary>
    public class BlockList : ICollection<Block>
    {
        List<Block> _list;
        bool _allowExpandAtEnd;

        // track the dirty region and removed or inserted regions
        DirtyRange _dirtyRange;

        public BlockList()
        {
            _list = new List<Block>();

            // A total length of -1 tells DirtyRange not to track the overall text length.
            _dirtyRange = new DirtyRange(-1);
            _allowExpandAtEnd = false;
        }

        // 'start/end dirty' always adjust based on inserted / deleted block lengths, event if blocks were redone
        public int StartDirty
        {
            get { return _dirtyRange.StartDirty; }
        }

        public int EndDirty
        {
            get { return _dirtyRange.EndDirty; }
        }

        public void MarkDirty(int start, int end)
        {
            _dirtyRange.MarkDirty(start, end);
        }

        public void MarkClean()
        {
            _dirtyRange.MarkClean();
        }

        /// <summary>
        /// Virtual so that subclasses create their own derived blocks; both Add and the block split
        /// in InternalAdd create blocks through it.
        /// </summary>
        public virtual Block NewBlock(Block.Type type, int start, int end)
        {
            return new Block(type, start, end);
        }

        public Block this[int index]
        {
            get { return _list[index]; }
        }

        // Indicates whether input to the end of a block causes a change to the end of that
        // block, or a merge with the following block.
        public bool AllowExpandAtEnd
        {
            get { return _allowExpandAtEnd; }
            set { _allowExpandAtEnd = value; }
        }

        /// <summary>
        /// FindInsertIndex returns the first block whose Start is at or past block.Start. The block
        /// can only be at that slot, so any other block there means it is not in the list.
        /// </summary>
        public int IndexOf(Block block)
        {
            // Binary search for the first block at the start; if the predicted item
            // is not that item, then the item isn't our block
            int index = (block == null) ? -1 : FindInsertIndex(block.Start);
            if ((index >= 0) && (index < Count) && (this[index] == block))
            {
                return index;
            }
            return -1;
        }

        void ValidateIntegrity()
        {
        }

        /// <summary>
        /// startChange is in pre-edit coordinates. For example, with [0,10) and [10,20) of one
        /// type, deleting 3 at 5 gives [0,7), shifts the next block to [7,17), and then merges them
        /// into [0,17).
        /// </summary>
        public void AdjustBlocks(int startChange, int deleted, int inserted, string insertedText)
        {
            // For each block:
            // 1) Completely after the change:
            //    - shift both positions by the length delta
            // 2) Completely before the change:
            //    - no changes
            // 3) Collide with the change:
            //    a) If it's a start shift update as possible
            //    b) If it's an expansion, increase the length as needed
            //    c) If it's a delete, shrink the length as needed
            //    - If this shortens the block to nothing, delete it

            // use separate inserted/deleted length to do correct updates on
            // existing blocks - each block could dynamically compare the existing
            // length of the inserted text.
            int startIndex = FindInsertIndex(startChange);
            // Only this block can start before startChange and still reach into the edited range.
            Block previousBlock = (startIndex > 0) ? _list[startIndex - 1] : null;

            // adjust dirty range - for deleted and inserted text
            _dirtyRange.Adjust(startChange, deleted, inserted);

            // adjust blocks following or inside deleted area
            if (deleted > 0)
            {
                // shrink previous block if it contains deleted range
                if (previousBlock != null)
                {
                    // The deletion lies wholly inside the previous block, so the block shrinks by
                    // the full deleted length.
                    if (previousBlock.End > startChange + deleted)
                    {
                        int end = previousBlock.End - deleted;
                        previousBlock.OnDeletingText(this, startChange, deleted);
                        previousBlock.End = end;
                    }
                    else if (previousBlock.End > startChange)
                    {
                        // The deletion runs past the previous block's end, so only its tail is
                        // cut.
                        int end = startChange;
                        previousBlock.OnDeletingText(this, startChange, previousBlock.End - startChange);
                        previousBlock.End = end;
                    }
                }

                // remove blocks that are completely deleted, and shrink blocks that are
                // partially overlapping
                for (int i = startIndex; i < _list.Count; i++)
                {
                    Block currBlock = _list[i];
                    // Trimmed blocks are set to start at startChange + deleted, so the shift below
                    // brings them to startChange + inserted.
                    if (currBlock.End <= startChange + deleted)
                    {
                        // block completely deleted
                        InternalRemoveAt(i);
                        i--;
                    }
                    else if (currBlock.Start < startChange + deleted)
                    {
                        // partially over overlapping deleted block, move start pos
                        int start = startChange + deleted;
                        currBlock.OnDeletingText(this, currBlock.Start, (startChange + deleted) - currBlock.Start);
                        currBlock.Start = start;
                    }
                }
            }

            // adjust blocks following or inside deleted/inserted area
            int deltaLength = inserted - deleted;
            // Every block from startIndex onward starts at or after the change, so all of them
            // move by the same delta.
            if (deltaLength != 0)
            {
                for (int i = startIndex; i < _list.Count; i++)
                {
                    Block currBlock = _list[i];
                    int start = currBlock.Start + deltaLength;
                    int end = currBlock.End + deltaLength;

                    currBlock.OnShifting(this, deltaLength);
                    currBlock.Start = start;
                    currBlock.End = end;
                }
            }

            // expand previous block if text inserted into the range
            if (inserted > 0)
            {
                // Text inserted strictly inside the previous block grows it. If a deletion just
                // cut that block's tail, its End equals startChange, so the insert is absorbed
                // only through the expand-at-end path.
                if (previousBlock != null && previousBlock.End > startChange)
                {
                    // block contained inserted text, expand length
                    int end = previousBlock.End + inserted;
                    previousBlock.OnInsertingText(this, startChange, inserted, insertedText);
                    previousBlock.End = end;
                }
                else if (AllowExpandAtEnd && previousBlock != null && previousBlock.AllowExpandAtEnd &&
                         previousBlock.End == startChange)
                {
                    int end = previousBlock.End + inserted;
                    previousBlock.OnExpandingText(this, inserted, insertedText);
                    previousBlock.End = end;
                }
            }

            // perform merge for previous block, if needed - after it's expanded
            if (previousBlock != null && startIndex < _list.Count)
            {
                Block currBlock = _list[startIndex];
                if (previousBlock.BlockType == currBlock.BlockType && previousBlock.End == currBlock.Start)
                {
                    int end = currBlock.End;
                    previousBlock.OnMerging(this, currBlock);
                    previousBlock.End = end;
                    InternalRemoveAt(startIndex);
                }
            }
        }

        /// <summary>
        /// Returns the index of the first block with Start &gt;= findStart, or Count. For Starts
        /// {0,10,20}, 10 gives 1, 15 gives 2, and 25 gives 3.
        /// </summary>
        int FindInsertIndex(int findStart)
        {
            // check for end of list cases
            if (_list.Count == 0 || _list[_list.Count - 1].Start < findStart)
            {
                return _list.Count;
            }

            // simple binary search
            int start = 0, end = _list.Count - 1;
            int index = (start + end) / 2;

            // binary search is the fastest and simplest implementation.
            while (start <= end)
            {
                Block b = _list[index];

                if (b.Start < findStart)
                {
                    start = index + 1;
                }
                else 
                {
                    end = index - 1;
                }

                index = (start + end) / 2;
            }

            // When the loop exits, end is the last block with Start < findStart, so end + 1 is the
            // lower bound.
            return end + 1;
        }

        /// <summary>
        /// Every internal removal widens the dirty range by the removed block's span before
        /// notifying the block.
        /// </summary>
        void InternalRemoveAt(int index)
        {
            Block block = _list[index];
            _dirtyRange.MarkDirty(block.Start, block.End);
            block.OnRemoving(this);
            _list.RemoveAt(index);
        }

        /// <summary>
        /// The new block overwrites whatever it overlaps. The return value is the block that ends
        /// up covering the range, which may be an existing block. A null item or one failing
        /// RequiredBlockType is returned without being added.
        /// </summary>
        Block InternalAdd(Block item)
        {
            if (item == null || (RequiredBlockType != null && !RequiredBlockType.IsAssignableFrom(item.GetType())))
                return item;

            int newIndex = FindInsertIndex(item.Start);
            _list.Insert(newIndex, item);

            _dirtyRange.MarkDirty(item.Start, item.End);

            if (newIndex > 0)
            {
                Block prevItem = _list[newIndex - 1];

                // No need to insert. This is identical with a block already present
                if (prevItem.End >= item.End && prevItem.BlockType == item.BlockType)
                {
                    InternalRemoveAt(newIndex);
                    return prevItem;
                }

                // if previous block stretches past current block start and ends after current block ends, split
                // it into three pieces: one ending where current starts, one matching the current, and one that
                // starts where current ends
                if (prevItem.End > item.End)
                {
                    Block prevEndItem = NewBlock(prevItem.BlockType, item.End, prevItem.End);
                    int prevItemEnd = item.Start;
                    prevItem.OnDeletingText(this, prevItemEnd, prevItem.End - prevItemEnd);
                    prevItem.End = prevItemEnd;
                    _list.Insert(newIndex + 1, prevEndItem);
                }
                    // otherwise if the previous block stretches past the current, simply shrink it so the blocks don't overlap
                else if (prevItem.End > item.Start)
                {
                    int prevItemEnd = item.Start;
                    prevItem.OnDeletingText(this, prevItemEnd, prevItem.End - prevItemEnd);
                    prevItem.End = prevItemEnd;
                }
            }

            if (item != null)
            {
                // Blocks after newIndex start at or after item.Start. The loop stops at the first
                // one that begins at or after item.End.
                for (int i = newIndex + 1; i < _list.Count; i++)
                {
                    Block nextItem = _list[i];

                    // If we are replacing a block pair, perform a direct remove and replacement
                    if (nextItem.Start == item.Start && nextItem.End >= item.End && nextItem.BlockType == item.BlockType)
                    {
                        InternalRemoveAt(newIndex);
                        item = nextItem;
                        // The removal shifted the survivor down to i - 1. Pointing newIndex and i
                        // at it makes the loop continue with the block after it.
                        newIndex = i = i - 1;
                        continue;
                    }
                    else if (nextItem.Start == item.Start && nextItem.End < item.End && nextItem.BlockType == item.BlockType)
                    {
                        // hunt for this item and update start really quick for deleting text - the item
                        // can have changed since it was added
                        int tempStart = nextItem.End;
                        item.OnDeletingText(this, item.Start, tempStart - item.Start);
                        item.Start = tempStart;

                        int tempEnd = item.End;
                        nextItem.OnMerging(this, item);
                        nextItem.End = tempEnd;

                        InternalRemoveAt(newIndex);
                        item = nextItem;

                        newIndex = i = i - 1; continue;
                    }


                    // if next item completely falls within current item, remove it
                    if (nextItem.End <= item.End)
                    {
                        InternalRemoveAt(i);
                        i--;
                        continue;
                    }

                    // if next item overlaps with current item, reduce the next item so they are adjacent
                    if (nextItem.Start < item.End)
                    {
                        int tempStart = item.End;
                        nextItem.OnDeletingText(this, nextItem.Start, tempStart - nextItem.Start);
                        nextItem.Start = tempStart;
                        continue;
                    }

                    // otherwise just check the next item
                    break;
                } // for each item
            }

            // merge back-to-back identical types
            if (newIndex > 0)
            {
                Block prevItem = _list[newIndex - 1];

                if (prevItem.BlockType == item.BlockType && prevItem.End == item.Start)
                {
                    int itemEnd = item.End;
                    prevItem.OnMerging(this, item);
                    prevItem.End = itemEnd;
                    InternalRemoveAt(newIndex);
                    newIndex--;
                    item = _list[newIndex];
                }
            }
            if (newIndex + 1 < _list.Count)
            {
                Block nextItem = _list[newIndex + 1];
                if (nextItem.BlockType == item.BlockType && nextItem.Start == item.End)
                {
                    int nextItemEnd = nextItem.End;
                    item.OnMerging(this, nextItem);
                    item.End = nextItemEnd;
                    InternalRemoveAt(newIndex + 1);
                }
            }

            ValidateIntegrity();

            return item;
        }

        /// <summary>
        /// Removes block coverage in [startText, endText) and reports whether anything changed. An
        /// empty or reversed range does nothing.
        /// </summary>
        public bool Clear(int startText, int endText)
        {
            bool delChanges = false;

            // zero length block - do nothing
            if (endText <= startText)
                return delChanges;

            int startIndex = FindInsertIndex(startText);

            // shrink previous block - no adding etc.
            if (startIndex > 0)
            {
                Block previousBlock = _list[startIndex - 1];
                // If the range lies wholly inside one earlier block, that block is left unchanged
                // and the call still returns true.
                if (previousBlock.End > endText)
                {
                    // delete internal - do nothing
                    return true;
                }
                else if (previousBlock.End > startText)
                {
                    // delete end
                    int end = startText;
                    previousBlock.OnDeletingText(this, startText, previousBlock.End - startText);
                    previousBlock.End = end;
                    delChanges = true;
                    // not required, but fine to continue
                }
            }

            // remove/shrink blocks that are completely
            for (int i = startIndex; i < _list.Count; i++)
            {
                Block currBlock = _list[i];

                // Blocks are sorted, so the first block starting at or past endText ends the scan.
                if (currBlock.Start >= endText)
                    break;

                if (currBlock.End > endText)
                {
                    // trim beginning
                    int start = endText;
                    currBlock.OnDeletingText(this, currBlock.Start, start - currBlock.Start);
                    currBlock.Start = start;
                    delChanges = true;
                }
                else
                {
                    // completely within range being cleared - remove
                    InternalRemoveAt(i);
                    i--;
                    delChanges = true;
                }
            }

            return delChanges;
        }

        /// <summary>
        /// Removes every block starting at or after trimTextPos and cuts the one before it to end
        /// there. Removing from the tail keeps the lower indices stable.
        /// </summary>
        public bool TrimAfter(int trimTextPos)
        {
            int startIndex = FindInsertIndex(trimTextPos);
            bool delChanges = false;

            // delete the rest of the list
            while (startIndex < this.Count)
            {
                InternalRemoveAt(this.Count - 1);
                delChanges = true;
            }

            // shorten the previous block, so it ends where specified
            if (this.Count > 0)
            {
                Block previousBlock = _list[this.Count - 1];
                if (previousBlock.End > trimTextPos)
                {
                    int end = trimTextPos;
                    previousBlock.OnDeletingText(this, trimTextPos, previousBlock.End - trimTextPos);
                    previousBlock.End = end;
                    delChanges = true;
                }
            }

            return delChanges;
        }

        // note: subclasses should specify a block type here, to verify that the proper derived block
        // object is being added, since this class can only return generic Block class objects
        protected virtual Type RequiredBlockType
        {
            get { return null; }
        }

        public Block Add(Block.Type type, int startText, int endText)
        {
            Block item = NewBlock(type, startText, endText);
            return InternalAdd(item);
        }

        public Block Add(Block item)
        {
            return InternalAdd(item);
        }

        void ICollection<Block>.Add(Block item)
        {
            InternalAdd(item);
        }

        /// <summary>
        /// Notifies each block but does not mark anything dirty.
        /// </summary>
        public void Clear()
        {
            foreach (Block b in _list)
            {
                b.OnRemoving(this);
            }
            _list.Clear();
        }

        void ICollection<Block>.Clear()
        {
            Clear();
        }

        public bool Contains(Block item)
        {
            return _list.Contains(item);
        }

        public void CopyTo(Block[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _list.Count; }
        }

        int ICollection<Block>.Count
        {
            get { return _list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Goes around the internal removal path, so no OnRemoving call and no dirty marking happen
        /// here.
        /// </summary>
        public bool Remove(Block item)
        {
            return _list.Remove(item);
        }

        public IEnumerator<Block> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public virtual void DebugDump()
        {
        }
    }
}

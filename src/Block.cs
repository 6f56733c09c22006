/*
 * Holds a typed stretch of document text by start and end offset, plus virtual hooks that
 * BlockList calls just before it shrinks, grows, shifts, merges or removes the block, so derived
 * blocks can keep their own data in step. The base class ignores every hook, reports no error text
 * and never grows at its end.
 */
using System;

namespace Microsoft.WebMatrix.Editor
{
    public class Block
    {
        public enum Type
        {
            /// <summary>
            /// Invalid also means that no type was chosen: WebPageBlockParsingState adds no block
            /// for a span whose type stays Invalid.
            /// </summary>
            Invalid,
            Unknown,
            Error,      // inappropriate markup for expected page type

            Transition,
            HTML,
            HTMLMixed,
            XML,
            CSS,
            CSSInline,
            CSharp,
            VB,
            VBNet,
            JavaScript,
            JavaScriptInline,
            Comment,
        };

        Type _type;
        int _start;
        int _end;

        public Block(Type type, int start, int end)
        {
            _type = type;
            _start = start;
            _end = end;
        }

        public virtual void OnRemoving(BlockList list)
        {
        }

        public virtual void OnDeletingText(BlockList list, int startText, int deleteLength)
        {
        }

        public virtual void OnInsertingText(BlockList list, int startText, int insertedLength, string text)
        {
        }

        public virtual void OnExpandingText(BlockList list, int textLength, string text)
        {
        }

        public virtual void OnMerging(BlockList list, Block nextBlock)
        {
        }

        public virtual void OnShifting(BlockList list, int shift)
        {
        }

        public virtual string ErrorText
        {
            get { return string.Empty; }
            set { }
        }

        /// <summary>
        /// This only takes effect when the BlockList also allows it: text inserted exactly at End
        /// then grows this block instead of staying outside it.
        /// </summary>
        public virtual bool AllowExpandAtEnd
        {
            get { return false; }
        }

        public int Start
        {
            get { return _start; }
            set { _start = value; }
        }

        public int End
        {
            get { return _end; }
            set { _end = value; }
        }

        /// <summary>
        /// End is exclusive, so a block from 4 to 10 has length 6.
        /// </summary>
        public int Length
        {
            get { return _end - _start; }
        }

        public Block.Type BlockType
        {
            get { return _type; }
            set { _type = value; }
        }

        public override string ToString()
        {
            return string.Format("Block({0}, {1}, {2})", BlockType.ToString(), Start, End);
        }
    };
}

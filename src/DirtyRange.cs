using System;

namespace Microsoft.WebMatrix.Editor
{
    // helper class for managing a dirty data buffer
    public class DirtyRange
    {
        /// <summary>
        /// -1 in both start and end means clean; while clean, the public getters report 0.
        /// </summary>
        int _startDirty;        // parsing start position
        int _endDirty;          // end of valid parsing, start of reparsing
        int _oldLength;         // original length within range
        int _newLength;         // new length within range

        public DirtyRange(int totalLength)
        {
            _newLength = totalLength;
            this.MarkClean();
        }

        public bool IsClean
        {
            get { return (_startDirty == -1 && _endDirty == -1); }
        }

        public int StartDirty
        {
            get { return (IsClean) ? 0 : _startDirty; }
        }

        public int EndDirty
        {
            get { return (IsClean) ? 0 : _endDirty; }
        }

        // total of start shift (relative adjust) + delete
        public int TotalAdjustStart
        {
            get { return (this.StartDirty); }
        }

        // total of end shift (trail adjust) + delete
        public int TotalAdjustDelete
        {
            // For example, with an old length of 100, a new length of 103 and dirty [10,20), the
            // text after the range is 83, so the delete count is 7 and the insert count is 10.
            get
            {
                int startPos = _startDirty;
                int hold = _newLength - _endDirty;
                int end = _oldLength - startPos - hold;
                return end;
            }
        }

        // total of end shift (trail adjust) + insert
        public int TotalAdjustInsert
        {
            get
            {
                int startPos = _startDirty;
                int hold = _newLength - _endDirty;
                int end = _newLength - startPos - hold;
                return end;
            }
        }

        // acknowledge that data within 'dirty' range is valid again and that actual length is used
        public void MarkClean()
        {
            _startDirty = -1;
            _endDirty = -1;
            _oldLength = _newLength;
        }

        // overload that sets a explicit new total length
        public void MarkClean(int newLength)
        {
            _startDirty = -1;
            _endDirty = -1;
            _oldLength = newLength;
            _newLength = newLength;
        }

        // mark a range as in need of adjustment
        public void MarkDirty(int start, int end)
        {
            // expand the dirty region
            if (this.IsClean)
            {
                _startDirty = start;
                _endDirty = end;
            }
            else
            {
                _startDirty = Math.Min(_startDirty, start);
                _endDirty = Math.Max(_endDirty, end);
            }
        }

        // mark an existing dirty range as valid
        public void Adjust(int startChange, int deleteLength, int insertLength)
        {
            // -1 means the total length is not being tracked.
            if (_newLength != -1)
            {
                _newLength -= deleteLength;
                _newLength += insertLength;
            }

            // If the previous dirty region was hit
            if (_endDirty > startChange)
            {
                // and ended while we replaced a section
                if (_endDirty < startChange + deleteLength)
                {
                    // shift to where the insert length ended
                    _endDirty = startChange + insertLength;
                }
                else
                {
                    // adjust end accordingly
                    _endDirty = _endDirty + insertLength - deleteLength;
                }
            }

            // incorporate the current range in case new errors need to be rendered
            this.MarkDirty(startChange, startChange + insertLength);
        }
    }
}

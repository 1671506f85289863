/*
 * Holds a long index and an int character position that are set once by the constructor and then
 * exposed through read-only properties.
 */
using System;

namespace Be.Windows.Forms
{
    internal struct BytePositionInfo
    {
        private long _index;
        private int _characterPosition;

        public BytePositionInfo(long index, int characterPosition)
        {
            _index = index;
            _characterPosition = characterPosition;
        }

        public long Index
        {
            get { return _index; }
        }

        public int CharacterPosition
        {
            get { return _characterPosition; }
        }
    }
}

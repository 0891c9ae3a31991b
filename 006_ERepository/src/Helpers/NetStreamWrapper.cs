/*
 * Wraps a stream so that Length reports a length supplied at construction, falling back to the
 * base wrapper's own Length whenever that supplied value is negative.
 */
using System.IO;

using VALVIVEX.Tools.Helpers;

namespace ERepository.Helpers
{
    internal class NetStreamWrapper : VALVIVEX.Tools.Helpers.StreamWrapper
    {
        #region ctor

        public NetStreamWrapper(Stream originalStream, bool closeUnderlyingStream, long length)
            : base(originalStream, closeUnderlyingStream)
        {
            _length = length;
        }

        #endregion

        #region properties

        public override long Length
        {
            get
            {
                // A negative length, such as -1, means no length was supplied.
                return _length < 0 ? base.Length : _length;
            }
        }

        #endregion

        #region private variables

        private long _length;

        #endregion
    }
}

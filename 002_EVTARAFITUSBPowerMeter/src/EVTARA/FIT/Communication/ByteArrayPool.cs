using System.Collections.Generic;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// Hands out byte arrays and takes back those that are done with, so that the arrays of large
    /// messages (image frames) are used again instead of being left to the garbage collector.
    /// Thread-safe.
    /// </summary>
    public static class ByteArrayPool
    {
        /// <summary>
        /// At most this many arrays of one length are kept.
        /// </summary>
        private const int MaxArraysPerLength = 8;

        /// <summary>
        /// At most this many bytes are kept in all.
        /// </summary>
        private const long MaxPooledBytes = 32L * 1024 * 1024;

        private static readonly Dictionary<int, Stack<byte[]>> _Pool = new Dictionary<int, Stack<byte[]>>();
        private static long _PooledBytes;

        /// <summary>
        /// An array of exactly the given length: one given back earlier, holding whatever it held
        /// then, or else a new one.
        /// </summary>
        public static byte[] Next(int length)
        {
            lock (_Pool)
            {
                Stack<byte[]> arrays;
                if (_Pool.TryGetValue(length, out arrays) && arrays.Count > 0)
                {
                    _PooledBytes -= length;
                    return arrays.Pop();
                }
            }
            return new byte[length];
        }

        /// <summary>
        /// Gives an array back: the caller (and whoever it handed the array to) must not use it
        /// any more, as Next may hand it out again. Null, empty arrays, an array already given
        /// back, and arrays beyond the pool's limits are ignored.
        /// </summary>
        public static void Release(byte[] array)
        {
            if (array == null || array.Length == 0)
                return;

            lock (_Pool)
            {
                if (_PooledBytes + array.Length > MaxPooledBytes)
                    return;

                Stack<byte[]> arrays;
                if (!_Pool.TryGetValue(array.Length, out arrays))
                {
                    arrays = new Stack<byte[]>();
                    _Pool.Add(array.Length, arrays);
                }
                if (arrays.Count >= MaxArraysPerLength || arrays.Contains(array))
                    return;

                arrays.Push(array);
                _PooledBytes += array.Length;
            }
        }
    }
}

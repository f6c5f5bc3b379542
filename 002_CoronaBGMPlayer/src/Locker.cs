/*
 * Takes the given object's monitor when constructed and releases it on Dispose, for use in using
 * declarations.
 */
using System.Threading;

namespace CoronaBGMPlayer
{
    internal readonly ref struct Locker
    {
        private readonly object _lock;
        public Locker(object from)
        {
            _lock = from;
            Monitor.Enter(_lock);
        }
        public void Dispose()
        {
            Monitor.Exit(_lock);
        }
    }
}

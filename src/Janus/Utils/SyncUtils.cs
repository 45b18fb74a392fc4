/*
 * Wraps a platform critical section; each Lock must be paired with a later Unlock on the same
 * instance.
 */
using Crestron.SimplSharp;

namespace Janus.Utils
{
    class Sync
    {
        private CCriticalSection _lock = new CCriticalSection();

        public void Lock()
        {
            _lock.Enter();
        }
        public void Unlock()
        {
            _lock.Leave();
        }
    }
}

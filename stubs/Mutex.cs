// Stand-in for the named Windows mutex that Main's single-instance check takes: Mono keeps named
// mutexes inside one process, so here the name is held by a lock (fcntl) on a file in the temp
// folder, which another process can't take while this object lives; once it is collected, the
// file's finalizer frees the lock, as closing the last Windows handle frees the name.
using System.IO;

namespace SyroRex
{
    internal class Mutex
    {
        private FileStream held;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            var file = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                file.Lock(0, 1);
                held = file;
                createdNew = true;
            }
            catch (IOException)
            {
                file.Dispose();
                createdNew = false;
            }
        }
    }
}

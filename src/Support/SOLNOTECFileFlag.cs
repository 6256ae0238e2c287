/*
 * Watches one flag file and raises onChanged with its presence whenever that changes. The file is
 * checked every half second, so a folder that does not exist yet is no error.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged = null;
        public Action<string, Exception> onException = null;

        private readonly string folder;
        private readonly string name;
        private Timer timer = null;
        private volatile bool set = false;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        /// <summary>True while the flag file exists, as of the last check.</summary>
        public bool isSet
        {
            get { return set; }
        }

        /// <summary>Reads the flag now and checks it again every 500 ms until disposed.</summary>
        public void Start()
        {
            check(null);
            timer = new Timer(check, null, 500, 500);
        }

        private void check(object state)
        {
            try
            {
                bool now = SOLNOTECFile.Exists(folder, name);
                if (now == set) return;
                set = now;
                onChanged?.Invoke(now);
            }
            catch (Exception x) { onException?.Invoke("SOLNOTECFileFlag " + name, x); }
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

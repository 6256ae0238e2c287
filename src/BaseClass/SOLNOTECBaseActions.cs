/*
 * Base of a client that links to a remote system and reports what it finds. The callbacks carry
 * its log lines, errors and the begin, end, add and update events of its devices.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        public Action onBegin = null;
        public Action onEnd = null;
        public Action onInvalidIP = null;
        public Action onInvalidLogin = null;
        public Action<string> onError = null;
        public Action<SOLNOTECBaseDevice> onAdd = null;
        public Action<SOLNOTECBaseDevice> onUpdate = null;

        private int polling = 60;

        public virtual int pollingSeconds
        {
            get { return polling; }
            set { polling = value; }
        }

        /// <summary>Host name or address of the remote system.</summary>
        public string Address { get; set; } = string.Empty;

        /// <summary>True while the remote system answers.</summary>
        public bool isOnline { get; protected set; }

        /// <summary>True once a link has completed.</summary>
        public bool isLinked { get; protected set; }

        public virtual void Dispose()
        {
        }
    }
}

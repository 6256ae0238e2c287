/*
 * A timer that calls onTimedout every N seconds until disposed. A tick that finds the previous
 * one still running is skipped. PollNow runs a tick at once; Succeeded and Failed let the caller
 * report the outcome of a tick.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout = null;
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        /// <summary>Kept for the host; ticks run on the thread pool either way.</summary>
        public bool lowPriority = true;

        private readonly object running = new object();
        private Timer timer = null;
        private int periodMs = 0;
        private volatile bool disposed = false;

        public void Start(int seconds)
        {
            periodMs = Math.Max(1, seconds) * 1000;
            timer = new Timer(tick, null, periodMs, periodMs);
        }

        public void PollNow()
        {
            if (!disposed) timer?.Change(0, periodMs);
        }

        public void Succeeded()
        {
            onConsole?.Invoke("Polling succeeded");
        }

        public void Failed()
        {
            onConsole?.Invoke("Polling failed");
        }

        private void tick(object state)
        {
            if (disposed || !Monitor.TryEnter(running)) return;
            try { onTimedout?.Invoke(); }
            catch (Exception x) { onException?.Invoke("SOLNOTECPolling", x); }
            finally { Monitor.Exit(running); }
        }

        public void Dispose()
        {
            disposed = true;
            timer?.Dispose();
            timer = null;
        }
    }
}

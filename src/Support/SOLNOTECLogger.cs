/*
 * Circular log buffer. Log keeps the last lines; while started, each line also goes to
 * displayMessage.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage = null;

        private const int capacity = 500;
        private readonly Queue<string> lines = new Queue<string>();
        private volatile bool running = false;

        public void Start()
        {
            running = true;
        }

        public void Stop()
        {
            running = false;
        }

        public void Log(string message)
        {
            lock (lines)
            {
                if (lines.Count == capacity) lines.Dequeue();
                lines.Enqueue(message);
            }
            if (running) displayMessage?.Invoke(message);
        }
    }
}

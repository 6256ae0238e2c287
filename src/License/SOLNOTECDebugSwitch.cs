/*
 * Decides whether debug output is on for one module and keeps that state current. Debug is on if
 * any of four sources is set: the atStart argument, the alsoOn callback, a flag file named after
 * the assembly in the debug folder, or an ALL flag file there. Start must run after alsoOn is
 * assigned, because the poll that re-reads alsoOn is only created when the callback already
 * exists. Flag changes and poll ticks both lead to evaluate, which prints a console line and
 * raises onChanged only when the combined state flips. Dispose stops the watches, the poll and the
 * logger.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Consumers assign the callbacks before calling Start; the flag watches and the poll take
    /// their handlers at that point.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Raised with the new state when debug turns on or off.
        /// </summary>
        public Action<bool> onChanged = null;

        /// <summary>
        /// Log lines.
        /// </summary>
        public Action<string> onConsole = null;

        /// <summary>
        /// Exceptions.
        /// </summary>
        public Action<string, Exception> onException = null;

        /// <summary>
        /// Extra on condition, polled after Start.
        /// A throw is reported through onException and treated as off.
        /// </summary>
        public Func<bool> alsoOn = null;

        private bool on = false;
        private SOLNOTECLogger logger = new SOLNOTECLogger();
        private string version = "?.?";
        private Assembly sourceAssembly = null;
        private string moduleName = "";
        private bool startOn = false;
        private SOLNOTECFileFlag moduleFlag = null;
        private SOLNOTECFileFlag allFlag = null;
        private SOLNOTECPolling poll = null;
        private bool alsoOnState = false;
        private bool disposed = false;
        private object gate = new object();

        /// <summary>
        /// Because startOn is part of every later evaluation, a switch built with atStart true
        /// stays on for its whole life.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            sourceAssembly = assembly;
            moduleName = module;
            startOn = atStart;
            isOn = atStart;
            // Starts the logger right away, so lines logged before Start are displayed.
            if (atStart) displayEntry();
        }

        #region Properties

        /// <summary>
        /// The circular log buffer.
        /// </summary>
        public SOLNOTECLogger Logger {
            get { return logger; }
            private set { logger = value; }
        }

        /// <summary>
        /// Events and messages are logged only while on.
        /// </summary>
        public bool isOn {
            get { return on; }
            private set { on = value; }
        }

        /// <summary>
        /// Driver version read at Start.
        /// </summary>
        public string driverVersion {
            get { return version; }
            private set { version = value; }
        }

        #endregion

        /// <summary>
        /// Release file watches and polling; the driver is closing.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            disposed = true;
            poll?.Dispose();
            moduleFlag?.Dispose();
            allFlag?.Dispose();
            Logger?.Stop();
        }

        /// <summary>
        /// Arm file watches and the optional poll.
        /// </summary>
        public void Start()
        {
            string name = sourceAssembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(sourceAssembly);
            // A library without a version tag gives an empty string, which is shown as "?.?" in
            // console lines.
            if (driverVersion == string.Empty) driverVersion = "?.?";
            onConsole?.Invoke("Start " + name);

            if (startOn) CrestronConsole.PrintLine(moduleName + " " + driverVersion + " Debug ON startAtStart");

            // Both watches look in the same debug folder: one for a file named after the assembly
            // and one for the ALL file that turns on every module.
            moduleFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, name);
            allFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            foreach (SOLNOTECFileFlag watch in new SOLNOTECFileFlag[] { moduleFlag, allFlag })
            {
                watch.onException = onFlagException;
                watch.onChanged = onFlagChanged;
                watch.Start();
            }

            // Without an alsoOn callback, no poll is created and only the flag files and atStart
            // decide the state.
            if (alsoOn == null) return;
            poll = new SOLNOTECPolling();
            poll.lowPriority = false;
            poll.onException = onPollException;
            poll.onTimedout = apply;
            // The interval is passed straight to SOLNOTECPolling; each tick calls apply.
            poll.Start(30);
            // Runs one check right away, so the callback's current value counts before the first
            // tick.
            apply();
        }

        /// <summary>
        /// Re-read alsoOn and re-evaluate when it changed.
        /// </summary>
        private void apply()
        {
            // Ticks that arrive after Dispose are ignored.
            if (disposed) return;

            bool alsoOnValue = false;
            // A throwing callback is reported and read as false, which can turn debug off if it
            // was on only through alsoOn.
            try { alsoOnValue = alsoOn?.Invoke() ?? false; } catch (Exception x) { onException?.Invoke("AlsoOn", x); }

            // Calls evaluate only when the callback's result changed, so steady ticks print
            // nothing.
            if (alsoOnValue == alsoOnState) return;
            alsoOnState = alsoOnValue;
            evaluate();
        }

        /// <summary>
        /// Write a line to the Logger.
        /// </summary>
        public void Log(string message)
        {
            Logger.Log(message);
        }

        /// <summary>
        /// Re-evaluate the on state; announce and notify when it changes.
        /// Serialized so the console lines cannot interleave.
        /// </summary>
        private void evaluate()
        {
            onConsole?.Invoke("evaluate");
            if (disposed) return;

            bool need;
            lock (gate)
            {
                // The four sources are ORed, so clearing one flag file leaves debug on while any
                // other source holds it.
                need = startOn || alsoOnState || (moduleFlag?.isSet ?? false) || (allFlag?.isSet ?? false);
                // Returning inside the lock when nothing changed means repeated flag events print
                // no duplicate ON or OFF lines.
                if (need == isOn) return;

                CrestronConsole.PrintLine(moduleName + " " + driverVersion + " Debug " + (need ? "ON" : "OFF"));
                isOn = need;
                if (need) displayEntry();
            }
            // Runs outside the lock, so a handler that calls back into this switch cannot deadlock
            // on gate.
            onChanged?.Invoke(need);
        }

        private void displayEntry()
        {
            Logger.Start();
            // Sets the console writer only if none is set, so a writer already given to the Logger
            // is kept.
            if (Logger.displayMessage == null) Logger.displayMessage = writeLine;
        }

        private void onFlagException(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        private void onFlagChanged(bool on)
        {
            evaluate();
        }

        private void onPollException(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        private void writeLine(string line)
        {
            CrestronConsole.PrintLine(moduleName + " " + line);
        }
    }
}

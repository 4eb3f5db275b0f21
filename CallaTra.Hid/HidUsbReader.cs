/*
 * Wraps a HidUsbThread, passing open, close, cash-drawer and beep requests to it after checking
 * whether this wrapper has been disposed. The constructor requires a callback in the settings and
 * sets the settings' exception callback to its own handler, which logs the error and raises
 * ThreadExceptionEvent. Disposal stops reading once and drops the thread reference.
 */
using log4net;
using System;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using Upos.ServiceObject;

namespace CallaTra.Hid
{
    public class HidUsbReader: IDisposable
    {
        private static readonly ILog Log = Logger.Create("HidUsbReader");
        private bool disposed;
        private HidUsbThread hThread;
        public event ThreadExceptionEventHandler ThreadExceptionEvent;
        public delegate void ThreadExceptionEventHandler(object sender, Exception e);

        public HidUsbReader(HidReaderSettings settings)
        {
            if (settings.Callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            // This replaces any exception callback the caller set, so errors reach listeners only
            // through ThreadExceptionEvent; it is assigned before HidUsbThread receives the
            // settings.
            settings.ExceptionCallback = OnThreadException;
            this.hThread = new HidUsbThread(settings);
        }


        private void OnThreadException(Exception e)
        {
            Log.Error("You had an error reading", e);
            // With no subscribers, the error is only logged.
            if (this.ThreadExceptionEvent != null)
            {
                this.ThreadExceptionEvent(this, e);
            }
        }

        ~HidUsbReader()
        {
            Dispose(false);
        }

        public void OpenDevice()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("HidReader");
            }
            this.hThread.Read();
        }

        public void CloseDevice()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("HidReader");
            }
            this.hThread.StopReading();
        }

        public void OpenCashDrawer()
        {
            Log.Debug("OpenCashDrawer");
            if (this.disposed)
            {
                Log.Error("Object is disposed, why are you trying to open cash drawer");
                throw new ObjectDisposedException("HidReader");
            }
            this.hThread.Write();
        }

        /// <summary>
        /// Behaves like CloseDevice, except that it returns silently after disposal instead of
        /// throwing.
        /// </summary>
        public void CloseDrawer()
        {
            if (this.disposed == true)
            {
                return;
            }
            this.hThread.StopReading();
        }

        /// <summary>
        /// Does nothing after disposal; otherwise the frequency and duration go unchanged to
        /// HidUsbThread.TimerBeep.
        /// </summary>
        public void TimerBeep(int dwFreq, int dwDuration)
        {
            if (this.disposed == true)
            {
                return;
            }
            this.hThread.TimerBeep(dwFreq, dwDuration);
        }

        /// <summary>
        /// The disposing flag is not consulted, so the finalizer and Dispose do the same work; only
        /// the first call stops reading and clears the thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                CloseDrawer();
                this.hThread = null;
            }
            this.disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

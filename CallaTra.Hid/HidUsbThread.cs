/*
 * Runs one background thread that looks up the HID device by vendor and product ID, opens it, and
 * loops on timed reads, handing each report to the settings callback until StopReading sets the
 * stop flag. Read and StopReading share a lock around the thread field, so only one read loop is
 * alive at a time. While the loop runs, the open stream sits in a volatile field that Write uses
 * to send the open-drawer report, so Write works only in that window. Any failure, a missing
 * device included, ends the thread and goes to ExceptionCallback if one is set.
 */
using System;
using System.IO;
using System.Threading;
using HidSharp;

namespace CallaTra.Hid
{
    /// <summary>
    /// Reads input reports from the HID device on a background thread and writes the open-drawer
    /// command to it.
    /// </summary>
    public class HidUsbThread
    {
        private readonly HidReaderSettings settings;
        private readonly object sync = new object();
        private Thread thread;
        /// <summary>
        /// Set on the caller's thread and polled once per loop pass, so stopping waits for the
        /// current read to return or time out.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Non-null only while the read loop holds an open stream; the finally block clears it when
        /// the loop ends.
        /// </summary>
        private volatile HidStream stream;

        public HidUsbThread(HidReaderSettings settings)
        {
            this.settings = settings;
        }

        public void Read()
        {
            lock (this.sync)
            {
                // A second Read while the loop runs does nothing; once the thread has ended, for
                // example on a missing device, Read starts a new one.
                if (this.thread != null && this.thread.IsAlive)
                {
                    return;
                }
                // Reset here because the last StopReading left it true.
                this.stopping = false;
                this.thread = new Thread(ReadReports) { Name = this.settings.DeviceName, IsBackground = true };
                this.thread.Start();
            }
        }

        private void ReadReports()
        {
            try
            {
                // The short IDs are cast to ushort, so a negative short such as -1 becomes 0xFFFF.
                var device = DeviceList.Local.GetHidDeviceOrNull((ushort)this.settings.VendorId, (ushort)this.settings.ProductId);
                if (device == null)
                {
                    throw new IOException(string.Format("HID device VID_{0:X4}&PID_{1:X4} not found", this.settings.VendorId, this.settings.ProductId));
                }
                using (var hidStream = device.Open())
                {
                    // A rate of 250 ms becomes a 250 ms read timeout, with fractions of a
                    // millisecond dropped; each timeout lets the loop recheck the stop flag.
                    hidStream.ReadTimeout = (int)this.settings.ReadPollingRate.TotalMilliseconds;
                    this.stream = hidStream;
                    var buffer = new byte[device.GetMaxInputReportLength()];
                    while (!this.stopping)
                    {
                        int count;
                        try
                        {
                            count = hidStream.Read(buffer, 0, buffer.Length);
                        }
                        catch (TimeoutException)
                        {
                            continue;
                        }
                        // Copies the count bytes read into a new array, so the callback never sees
                        // the reused buffer.
                        var report = new byte[count];
                        Array.Copy(buffer, report, count);
                        this.settings.Callback(report);
                    }
                }
            }
            catch (Exception e)
            {
                this.settings.ExceptionCallback?.Invoke(e);
            }
            finally
            {
                this.stream = null;
            }
        }

        public void StopReading()
        {
            Thread running;
            lock (this.sync)
            {
                this.stopping = true;
                running = this.thread;
                this.thread = null;
            }
            // Skips the join when called from the read thread itself, for example inside Callback,
            // since that thread would wait on itself; the join runs outside the lock.
            if (running != null && running != Thread.CurrentThread)
            {
                running.Join();
            }
        }

        /// <summary>
        /// Sends the open-drawer command: report ID 0, then 1, zero-padded to the output report
        /// length.
        /// </summary>
        public void Write()
        {
            // Read once into a local so the check and the write use the same stream even if the
            // loop ends in between.
            var hidStream = this.stream;
            if (hidStream == null)
            {
                throw new InvalidOperationException("No HID device is open");
            }
            // With an output report length of 9, this sends 0, 1, then seven zeros.
            var report = new byte[hidStream.Device.GetMaxOutputReportLength()];
            report[1] = 1;
            hidStream.Write(report);
        }

        public void TimerBeep(int dwFreq, int dwDuration)
        {
            // Plays the tone on the machine's speaker, not on the drawer; the frequency is in
            // hertz and the duration in milliseconds.
            Console.Beep(dwFreq, dwDuration);
        }
    }
}

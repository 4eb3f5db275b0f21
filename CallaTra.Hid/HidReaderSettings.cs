using System;

namespace CallaTra.Hid
{
    public class HidReaderSettings
    {
        /// <summary>
        /// Receives each input report, report ID first.
        /// </summary>
        public Action<byte[]> Callback { get; set; }
        public Action<Exception> ExceptionCallback { get; set; }
        public string DeviceName { get; set; }
        public short VendorId { get; set; }
        public short ProductId { get; set; }
        public TimeSpan ReadPollingRate { get; set; }
    }
}

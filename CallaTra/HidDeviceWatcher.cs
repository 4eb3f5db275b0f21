/*
 * Raises WatchedDeviceInserted or WatchedDeviceRemoved when a Plug and Play device whose ID begins
 * with a given HID vendor and product prefix appears or disappears. WatchForUsbInsertOrRemove
 * starts two WMI event watchers, one for creation and one for deletion of Win32_PnPEntity
 * instances. Each watcher passes every event to a handler that keeps only devices matching the
 * prefix built in the constructor. No event can fire before WatchForUsbInsertOrRemove is called,
 * and Dispose releases both watchers.
 */
using System;
using System.Management;

namespace CallaTra
{
    public class HidDeviceWatcher : IDisposable
    {
        private const string PNP_DEVICE_ID = "PNPDeviceID";
        /// <summary>
        /// Used as the WITHIN interval of both WMI queries, so an insertion or removal may be
        /// reported up to about ten seconds after it happens.
        /// </summary>
        private static readonly TimeSpan DEFAULT_POLLING_RATE = TimeSpan.FromSeconds(10);
        private readonly string _searchString;
        private ManagementEventWatcher _deviceInsertedWatcher;
        private ManagementEventWatcher _deviceRemovedWatcher;

        public event Action WatchedDeviceInserted;
        public event Action WatchedDeviceRemoved;

        public HidDeviceWatcher(short vendorId, short productId)
        {
            // Same prefix format as the device IDs it is compared with; vendorId 0x1234 and
            // productId 0x00AB give "HID\VID_1234&PID_00AB", and a negative short such as -1
            // formats as "FFFF".
            _searchString = $@"HID\VID_{vendorId:X4}&PID_{productId:X4}";
        }

        public void WatchForUsbInsertOrRemove()
        {
            // If either watcher fails to start, both are stopped and the exception is swallowed,
            // so the caller gets no error and simply never receives events.
            try
            {
                InitializeDeviceInsertedWqlEvent();
                InitializeDeviceRemoveWqlEvent();
            }
            catch (Exception)
            {
                _deviceInsertedWatcher?.Stop();
                _deviceRemovedWatcher?.Stop();
            }
        }

        private void InitializeDeviceInsertedWqlEvent()
        {
            // The condition matches every PnP entity; narrowing to the watched device happens in
            // UsbAdded.
            var insertQuery = new WqlEventQuery
            {
                EventClassName = "__InstanceCreationEvent",
                WithinInterval = DEFAULT_POLLING_RATE,
                Condition = @"TargetInstance ISA 'Win32_PnPEntity'"
            };

            _deviceInsertedWatcher = new ManagementEventWatcher(insertQuery);
            _deviceInsertedWatcher.EventArrived += UsbAdded;
            _deviceInsertedWatcher.Start();
        }

        private void InitializeDeviceRemoveWqlEvent()
        {
            var removeQuery = new WqlEventQuery
            {
                EventClassName = "__InstanceDeletionEvent",
                WithinInterval = DEFAULT_POLLING_RATE,
                Condition = @"TargetInstance ISA 'Win32_PnPEntity'"
            };

            _deviceRemovedWatcher = new ManagementEventWatcher(removeQuery);
            _deviceRemovedWatcher.EventArrived += UsbRemoved;
            _deviceRemovedWatcher.Start();
        }

        private void UsbAdded(object sender, EventArrivedEventArgs e)
        {
            // Reads PNPDeviceID from the created instance; prefix matching means IDs with extra
            // suffixes such as an interface or instance part still count as the watched device.
            var deviceId = (string)((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties[PNP_DEVICE_ID].Value;
            if (deviceId == null) return;

            if (deviceId.StartsWith(_searchString))
            {
                // Handlers run on the thread WMI uses to deliver the event, not on the thread that
                // started watching.
                WatchedDeviceInserted?.Invoke();
            }
        }

        private void UsbRemoved(object sender, EventArrivedEventArgs e)
        {
            var deviceId = (string)((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties[PNP_DEVICE_ID].Value;
            if (deviceId == null) return;

            if (deviceId.StartsWith(_searchString))
            {
                WatchedDeviceRemoved?.Invoke();
            }
        }

        public void Dispose()
        {
            _deviceInsertedWatcher?.Dispose();
            _deviceRemovedWatcher?.Dispose();
        }
    }
}

/*
 * Adapts a HID cash drawer to the ICashDrawerDevice contract. CanCommunicateWithDevice reads VID,
 * PID and polling rate from registry values, builds a HidUsbReader whose callback OnDataScanned
 * updates the shared DrawerOpened property, and starts a HidDeviceWatcher so unplugging and
 * replugging disable and re-enable the reader. EnableDevice and DisableDevice open and close the
 * reader and mirror that into _properties. A read-thread failure clears _reading, which ends
 * WaitForDrawerClose's polling. CanCommunicateWithDevice must run first, since it creates the
 * reader and watcher that most other members use.
 */
using System;
using System.Collections.Generic;
using CallaTra.Hid;
using log4net;
using Logger = Upos.ServiceObject.Logger;
using Upos.ServiceObject.CashDrawer;
using Upos.ServiceObject.Base;

namespace CallaTra
{
    internal class ZenteRoDevice : ICashDrawerDevice
    {
        private static readonly ILog Log = Logger.Create(nameof(ZenteRoDevice));
        private readonly INamedCashDrawerProperties _properties;
        private string _hardwareId;
        private HidUsbReader _hidUsbReader;
        private HidDeviceWatcher _hidDeviceWatcher;
        /// <summary>
        /// A status byte above this means open, so values 128 to 255 report open and 0 to 127
        /// report closed.
        /// </summary>
        private const int MCF_DRAWER_OPENED = 127;
        private bool _enabled;
        /// <summary>
        /// Set only while a removal interrupted an enabled device; consumed and cleared by the next
        /// insertion.
        /// </summary>
        private bool _wasEnabled;
        private bool _claimed;
        private bool _opened;
        /// <summary>
        /// Volatile because the reader's thread clears it while WaitForDrawerClose reads it in a
        /// loop on another thread.
        /// </summary>
        private volatile bool _reading;

        public ZenteRoDevice(INamedCashDrawerProperties properties)
        {
            _properties = properties;
        }

        public OpenResultConstants CanCommunicateWithDevice(string deviceClass, string deviceName, Dictionary<string, object> registryValues)
        {
            Log.DebugFormat("Trying to communicate with a {0} device called {1}.", deviceClass, deviceName);

            // Unboxing requires the values to be exactly int. The short cast keeps the low 16
            // bits, so 0x8086 becomes negative but still formats as "8086".
            var vendorId = (short)(int)registryValues["VID"];
            var productId = (short)(int)registryValues["PID"];
            var readPollingRate = TimeSpan.FromMilliseconds((int)registryValues["ReadPollingRateInMilliseconds"]);

            // Used only in log messages; it matches the prefix HidDeviceWatcher builds from the
            // same IDs.
            _hardwareId = $@"HID\VID_{vendorId:X4}&PID_{productId:X4}";

            var settings = new HidReaderSettings
            {
                Callback = OnDataScanned,
                DeviceName = deviceName,
                VendorId = vendorId,
                ProductId = productId,
                ReadPollingRate = readPollingRate
            };

            _hidUsbReader = new HidUsbReader(settings);
            _hidUsbReader.ThreadExceptionEvent += hidUsbReader_ThreadExceptionEvent;

            _hidDeviceWatcher = new HidDeviceWatcher(vendorId, productId);
            _hidDeviceWatcher.WatchedDeviceInserted += HidDeviceWatcherOnWatchedDeviceInserted;
            _hidDeviceWatcher.WatchedDeviceRemoved += HidDeviceWatcherOnWatchedDeviceRemoved;
            // Watching starts here, before the device is enabled, so removals and insertions are
            // tracked from this point on.
            _hidDeviceWatcher.WatchForUsbInsertOrRemove();

            // Returns Success whether or not the device is actually present; presence is only
            // checked when reading starts.
            return OpenResultConstants.Success;
        }

        private void HidDeviceWatcherOnWatchedDeviceRemoved()
        {
            Log.DebugFormat("Device {0} was removed.", _hardwareId);
            // Remembers whether the drawer was enabled at removal so insertion can restore that
            // state; further removal events for the same device keep it.
            _wasEnabled |= _enabled;

            _enabled = false;
            // Closes the reader after an unplug so no reads are attempted on the missing device.
            if (_wasEnabled) DisableDevice();

        }

        private void HidDeviceWatcherOnWatchedDeviceInserted()
        {
            Log.DebugFormat("Device {0} was inserted.", _hardwareId);
            // Re-enables only if the device was enabled when removed; an insertion with no prior
            // enabled removal leaves it disabled.
            if (_wasEnabled)
                EnableDevice();
            _wasEnabled = false;
        }

        public bool CanClaimDevice() => true;

        public bool CanReleaseDevice() => true;

        public bool CanEnableDevice() => _enabled == false;

        public bool CanDisableDevice() => _enabled;

        /// <summary>
        /// Claim and release have no device-side effect and always succeed.
        /// </summary>
        public bool ClaimDevice(TimeSpan timeout)
        {
            return true;
        }

        public bool ReleaseDevice()
        {
            return true;
        }

        public bool EnableDevice()
        {
            Log.DebugFormat("Enabling device {0}", _hardwareId);

            // Set before OpenDevice; if it were set afterwards, an error raised by the reader
            // thread while opening could be overwritten.
            _reading = true;
            _hidUsbReader.OpenDevice();
            _enabled = true;
            _properties.DeviceEnabled = true;
            return true;
        }

        public bool DisableDevice()
        {
            Log.DebugFormat("Disable device {0}", _hardwareId);
            // Does not reset _reading, so an earlier read failure stays recorded until the next
            // enable.
            _hidUsbReader.CloseDevice();
            _enabled = false;
            _properties.DeviceEnabled = false;
            return true;
        }

        public bool CanReportStatus => true;

        public bool CanDetectMultiDrawerStatus => false;

        public bool DrawerOpened => _properties.DrawerOpened;

        public void OpenDrawer()
        {
            Log.DebugFormat("Opening drawer {0}", _hardwareId);
            if (_enabled)
            {
                // When disabled, the request is ignored without any error.
                _hidUsbReader.OpenCashDrawer();
            }
        }

        public void WaitForDrawerClose()
        {
            Log.DebugFormat("Waiting for device to close {0}", _hardwareId);
            if (_enabled)
            {
                // Polls every 25 ms, relying on OnDataScanned to clear DrawerOpened; stops once
                // no more data can come because the device was disabled or removed or reading
                // failed, and returns at once if disabled.
                while (_enabled && _reading && _properties.DrawerOpened)
                {
                    System.Threading.Thread.Sleep(25);
                }
            }
        }

        /// <summary>
        /// Runs on the reader's polling thread for each report; the value read here drives
        /// DrawerOpened, which WaitForDrawerClose polls.
        /// </summary>
        private void OnDataScanned(byte[] data)
        {
            Log.DebugFormat("DataScanned: {0}", BitConverter.ToString(data));

            // ignore input if the device is in the error state
            if (_properties.State == ServiceStateConstants.Error)
            {
                // In the Error state the previous DrawerOpened value is left unchanged.
                Log.WarnFormat("Input data ignored because device {0} in in the Error state", _hardwareId);
                return;
            }

            // Drawer status
            _properties.DrawerOpened = (data[1] > MCF_DRAWER_OPENED);
        }

        /// <summary>
        /// Clears _reading so WaitForDrawerClose stops waiting for status that will no longer
        /// arrive.
        /// </summary>
        private void hidUsbReader_ThreadExceptionEvent(object sender, Exception e)
        {
            Log.Error("Error reading from HID device", e);
            _reading = false;
        }

        /// <summary>
        /// Both fields are assigned only in CanCommunicateWithDevice.
        /// </summary>
        public void Dispose()
        {
            _hidDeviceWatcher.Dispose();
            _hidUsbReader.Dispose();
        }
    }
}

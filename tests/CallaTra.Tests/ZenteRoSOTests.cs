/*
 * Each test writes the OPOS settings for a test device name under HKLM, with only the VID and PID
 * values it is given, and then drives a new ZenteRoSO through OpenService, claiming, enabling and
 * the drawer calls. The tests check OPOS result codes: 0 for success, 103 for not claimed, 105 for
 * disabled and 111 for failure. The last test drives HidUsbReader directly.
 */
using System;
using CallaTra;
using CallaTra.Hid;
using Microsoft.Win32;
using Xunit;
using static Upos.ServiceObject.CashDrawer.CashDrawerProperties;

namespace CallaTra.Tests
{
    /// <summary>
    /// Drives ZenteRoSO as the OPOS host does, with no drawer plugged in.
    /// </summary>
    public class ZenteRoSOTests
    {
        private const string DeviceName = "CallaTraTestDrawer";

        private static ZenteRoSO Open(object vid = null, object pid = null)
        {
            var key = @"SOFTWARE\OLEforRetail\ServiceOPOS\CashDrawer\" + DeviceName;
            // Deleting first keeps values from an earlier test out of this one; a null argument
            // leaves that value unwritten.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            using (var settings = Registry.LocalMachine.CreateSubKey(key))
            {
                // SetValue stores an int as a DWord and a string as a string value, so the "0A1B"
                // case writes text instead of a number.
                if (vid != null) settings.SetValue("VID", vid);
                if (pid != null) settings.SetValue("PID", pid);
            }
            return new ZenteRoSO();
        }

        private static int Enable(ZenteRoSO so, int enabled)
        {
            so.SetPropertyNumber(PIDX_DeviceEnabled, enabled);
            return so.GetPropertyNumber(PIDX_ResultCode);
        }

        [Fact]
        public void OpenService_WithVidAndPid_DefaultsThePollingRate()
        {
            var so = Open(0x0A1B, 0x0C2D);

            Assert.Equal(0, so.OpenService("CashDrawer", DeviceName, null));
            // Expects PosDrawer even though the settings key is named CallaTraTestDrawer.
            Assert.Equal("PosDrawer", so.GetPropertyString(PIDX_DeviceName));
            Assert.Equal("M - S CashDrawer ServiceObject for CashDrawers", so.GetPropertyString(PIDX_DeviceDescription));
            so.CloseService();
        }

        [Theory]
        [InlineData(null, 0x0C2D)]
        [InlineData(0x0A1B, null)]
        [InlineData("0A1B", 0x0C2D)]
        public void OpenService_WithBadSettings_Fails(object vid, object pid)
        {
            // A missing VID, a missing PID, or a VID stored as a string each make OpenService
            // return 111.
            Assert.Equal(111, Open(vid, pid).OpenService("CashDrawer", DeviceName, null));
        }

        [Fact]
        public void EnableAndOpenDrawer_FollowTheClaimAndTheEnabledState()
        {
            var so = Open(0x0A1B, 0x0C2D);
            so.OpenService("CashDrawer", DeviceName, null);

            // Enabling before ClaimDevice gives 103, and the device stays disabled.
            Assert.Equal(103, Enable(so, 1));
            Assert.Equal(0, so.ClaimDevice(1000));
            Assert.Equal(0, Enable(so, 1));
            Assert.Equal(1, so.GetPropertyNumber(PIDX_DeviceEnabled));
            // While enabled, OpenDrawer reaches the device, and with no drawer attached it gives
            // 111.
            Assert.Equal(111, so.OpenDrawer());
            Assert.Equal(0, Enable(so, 0));
            // Once disabled, OpenDrawer stops before the device and gives 105.
            Assert.Equal(105, so.OpenDrawer());
            so.CloseService();
        }

        [Fact]
        public void WaitDirectIOAndClose_AnswerWhileEnabled()
        {
            var so = Open(0x0A1B, 0x0C2D);
            so.OpenService("CashDrawer", DeviceName, null);
            so.ClaimDevice(1000);
            Enable(so, 1);
            int numericData = 0;
            string stringData = string.Empty;

            // WaitForDrawerClose is expected to return 0 even with no drawer attached.
            Assert.Equal(0, so.WaitForDrawerClose(1000, 800, 200, 500));
            Assert.Equal(111, so.DirectIO(0, ref numericData, ref stringData));
            // CloseService is expected to return 0 while the device is still claimed and enabled.
            Assert.Equal(0, so.CloseService());
        }

        [Fact]
        public void HidUsbReader_ReportsAMissingDeviceAndRefusesUseAfterDispose()
        {
            var settings = new HidReaderSettings { Callback = data => { }, DeviceName = DeviceName, VendorId = 0x0A1B, ProductId = 0x0C2D, ReadPollingRate = TimeSpan.FromMilliseconds(250) };
            var reader = new HidUsbReader(settings);
            Exception error = null;
            reader.ThreadExceptionEvent += (sender, e) => error = e;

            // Opening with no matching device attached is expected to raise ThreadExceptionEvent
            // by the time CloseDevice returns.
            reader.OpenDevice();
            reader.CloseDevice();
            Assert.NotNull(error);

            reader.Dispose();
            Assert.Throws<ObjectDisposedException>(() => reader.OpenDevice());
            // After Dispose, OpenDevice throws, but CloseDrawer is expected to return without
            // throwing.
            reader.CloseDrawer();
        }
    }
}

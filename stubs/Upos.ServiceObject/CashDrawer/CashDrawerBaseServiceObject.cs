// Stand-in for the Upos.ServiceObject framework that the service object is built on.
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Upos.ServiceObject.Base;
using static Upos.ServiceObject.CashDrawer.CashDrawerProperties;

namespace Upos.ServiceObject.CashDrawer
{
    /// <summary>
    /// The OPOS service-object calls through which the host drives a cash drawer.
    /// </summary>
    public abstract class CashDrawerBaseServiceObject
    {
        private static readonly ILog Log = Logger.Create(nameof(CashDrawerBaseServiceObject));
        private const string SettingsKey = @"SOFTWARE\OLEforRetail\ServiceOPOS\";
        protected readonly CashDrawerProperties _props = new CashDrawerProperties();
        private ICashDrawerDevice _device;

        public abstract int DirectIO(int command, ref int numericData, ref string stringData);

        protected abstract bool VerifyDeviceSettings(Dictionary<string, object> deviceSettings);

        protected abstract string GetDeviceDescription();

        protected abstract ICashDrawerDevice GetCashDrawerDevice();

        protected int SetResultCode(ResultCodeConstants resultCode)
        {
            _props.SetNumber(PIDX_ResultCode, (int)resultCode);
            return (int)resultCode;
        }

        public int OpenService(string deviceClass, string deviceName, object dispatchObject)
        {
            var settings = new Dictionary<string, object>();
            using (var key = Registry.LocalMachine.OpenSubKey(SettingsKey + deviceClass + @"\" + deviceName))
            {
                foreach (var name in key?.GetValueNames() ?? new string[0])
                {
                    settings[name] = key.GetValue(name);
                }
            }

            if (!VerifyDeviceSettings(settings))
            {
                return SetResultCode(ResultCodeConstants.Failure);
            }

            _device = GetCashDrawerDevice();
            if (_device.CanCommunicateWithDevice(deviceClass, deviceName, settings) != OpenResultConstants.Success)
            {
                return SetResultCode(ResultCodeConstants.NoHardware);
            }

            _props.State = ServiceStateConstants.Idle;
            _props.SetString(PIDX_DeviceDescription, GetDeviceDescription());
            _props.SetNumber(PIDXCash_CapStatus, _device.CanReportStatus ? 1 : 0);
            _props.SetNumber(PIDXCash_CapStatusMultiDrawerDetect, _device.CanDetectMultiDrawerStatus ? 1 : 0);
            return SetResultCode(ResultCodeConstants.Success);
        }

        public int ClaimDevice(int timeout)
        {
            if (!_device.CanClaimDevice() || !_device.ClaimDevice(TimeSpan.FromMilliseconds(timeout)))
            {
                return SetResultCode(ResultCodeConstants.Illegal);
            }
            _props.SetNumber(PIDX_Claimed, 1);
            return SetResultCode(ResultCodeConstants.Success);
        }

        public int ReleaseDevice()
        {
            if (_props.GetNumber(PIDX_Claimed) == 0)
            {
                return SetResultCode(ResultCodeConstants.Illegal);
            }
            if (_props.DeviceEnabled)
            {
                SetPropertyNumber(PIDX_DeviceEnabled, 0);
            }
            if (!_device.CanReleaseDevice() || !_device.ReleaseDevice())
            {
                return SetResultCode(ResultCodeConstants.Illegal);
            }
            _props.SetNumber(PIDX_Claimed, 0);
            return SetResultCode(ResultCodeConstants.Success);
        }

        public int GetPropertyNumber(int propertyIndex)
        {
            return propertyIndex == PIDXCash_DrawerOpened
                ? (_device != null && _device.DrawerOpened ? 1 : 0)
                : _props.GetNumber(propertyIndex);
        }

        public void SetPropertyNumber(int propertyIndex, int number)
        {
            if (propertyIndex != PIDX_DeviceEnabled)
            {
                _props.SetNumber(propertyIndex, number);
                return;
            }
            if (_props.GetNumber(PIDX_Claimed) == 0)
            {
                SetResultCode(ResultCodeConstants.NotClaimed);
                return;
            }
            var done = number != 0
                ? _device.CanEnableDevice() && _device.EnableDevice()
                : _device.CanDisableDevice() && _device.DisableDevice();
            SetResultCode(done ? ResultCodeConstants.Success : ResultCodeConstants.Illegal);
        }

        public string GetPropertyString(int propertyIndex) => _props.GetString(propertyIndex);

        public void SetPropertyString(int propertyIndex, string stringData) => _props.SetString(propertyIndex, stringData);

        public int OpenDrawer() => CallDevice(nameof(OpenDrawer), () => _device.OpenDrawer());

        public int WaitForDrawerClose(int beepTimeout, int beepFrequency, int beepDuration, int beepDelay)
        {
            return CallDevice(nameof(WaitForDrawerClose), () => _device.WaitForDrawerClose());
        }

        private int CallDevice(string name, Action call)
        {
            if (!_props.DeviceEnabled)
            {
                return SetResultCode(ResultCodeConstants.Disabled);
            }
            try
            {
                call();
                return SetResultCode(ResultCodeConstants.Success);
            }
            catch (Exception e)
            {
                Log.Error(name + " failed", e);
                return SetResultCode(ResultCodeConstants.Failure);
            }
        }

        public int CloseService()
        {
            if (_props.GetNumber(PIDX_Claimed) != 0)
            {
                ReleaseDevice();
            }
            _device?.Dispose();
            _device = null;
            _props.State = ServiceStateConstants.Closed;
            return SetResultCode(ResultCodeConstants.Success);
        }
    }
}

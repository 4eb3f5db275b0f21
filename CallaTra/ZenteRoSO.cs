/*
 * A COM-visible cash drawer service object built on CashDrawerBaseServiceObject.
 * VerifyDeviceSettings checks that the registry settings contain VID, PID and a polling rate as
 * int values, and adds a 250 ms default when the polling rate is absent. These are the keys and
 * types that ZenteRoDevice.CanCommunicateWithDevice unboxes. GetCashDrawerDevice supplies that
 * device, which shares the service object's named properties.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Logger = Upos.ServiceObject.Logger;
using Upos.ServiceObject.Base;
using Upos.ServiceObject.CashDrawer;

namespace CallaTra
{
    /// <summary>
    /// AutoDispatch exposes a late-bound IDispatch interface to COM clients, and the fixed Guid
    /// keeps the registered class ID the same across builds.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("M-SCashDrawerServiceObject.CashDrawer")]
    [Guid("8F770283-D805-4B5F-9847-2D3F18A3F9F5")]
    public class ZenteRoSO : CashDrawerBaseServiceObject
    {
        private static readonly ILog Log = Logger.Create(nameof(ZenteRoSO));

        /// <summary>
        ///   Direct commands aren't supported by this SO
        /// </summary>

        public override int DirectIO(int command, ref int numericData, ref string stringData)
        {
            // Every DirectIO command is refused with a Failure result code.
            Log.Warn("Direct IO with device is not supported");
            return SetResultCode(ResultCodeConstants.Failure); 
        }

        protected override bool VerifyDeviceSettings(Dictionary<string, object> deviceSettings)
        {
            // The name and description are set before any check, so they apply even when
            // verification fails.
            SetPropertyString(CashDrawerProperties.PIDX_DeviceName, "PosDrawer");
            SetPropertyString(CashDrawerProperties.PIDX_DeviceDescription, string.Empty);

            if (!deviceSettings.ContainsKey("VID"))
            {
                Log.Error("VID is not defined in registry");
                return false;
            }

            if (!deviceSettings.ContainsKey("PID"))
            {
                Log.Error("PID is not defined in registry");
                return false;
            }

            if (!deviceSettings.ContainsKey("ReadPollingRateInMilliseconds"))
            {
                Log.Warn("ReadPollingRateInMilliseconds is not present, defaulting to 250ms");
                // Adds the default to the passed dictionary itself, so later readers of these
                // settings see 250.
                deviceSettings.Add("ReadPollingRateInMilliseconds", 250);
            }

            // An is-int test is needed because the device unboxes with an int cast; a value of any
            // other type would fail there.
            if (!(deviceSettings["VID"] is int))
            {
                Log.Error("VID is not defined in registry as a DWORD (int32 value)");
                return false;
            }

            if (!(deviceSettings["PID"] is int))
            {
                Log.Error("PID is not defined in registry as a DWORD (int32 value)");
                return false;
            }

            if (!(deviceSettings["ReadPollingRateInMilliseconds"] is int))
            {
                Log.Error("ReadPollingRateInMilliseconds");
                return false;
            }

            return true;
        }

        protected override string GetDeviceDescription()
        {
            return "M - S CashDrawer ServiceObject for CashDrawers";
        }

        protected override ICashDrawerDevice GetCashDrawerDevice()
        {
            // The device reads and writes DeviceEnabled, DrawerOpened and State through this
            // property set.
            return new ZenteRoDevice(_props.ByName);
        }
    }
}

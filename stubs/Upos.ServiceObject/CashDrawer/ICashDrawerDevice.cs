// Stand-in for the Upos.ServiceObject framework that the service object is built on.
using System;
using System.Collections.Generic;
using Upos.ServiceObject.Base;

namespace Upos.ServiceObject.CashDrawer
{
    public interface ICashDrawerDevice : IDisposable
    {
        OpenResultConstants CanCommunicateWithDevice(string deviceClass, string deviceName, Dictionary<string, object> registryValues);
        bool CanClaimDevice();
        bool CanReleaseDevice();
        bool CanEnableDevice();
        bool CanDisableDevice();
        bool ClaimDevice(TimeSpan timeout);
        bool ReleaseDevice();
        bool EnableDevice();
        bool DisableDevice();
        bool CanReportStatus { get; }
        bool CanDetectMultiDrawerStatus { get; }
        bool DrawerOpened { get; }
        void OpenDrawer();
        void WaitForDrawerClose();
    }

    /// <summary>
    /// Named views of the OPOS property table.
    /// </summary>
    public interface INamedCashDrawerProperties
    {
        bool DeviceEnabled { get; set; }
        bool DrawerOpened { get; set; }
        ServiceStateConstants State { get; set; }
    }
}

// Stand-in for the Upos.ServiceObject framework that the service object is built on.
using System.Collections.Concurrent;
using Upos.ServiceObject.Base;

namespace Upos.ServiceObject.CashDrawer
{
    /// <summary>
    /// The OPOS property table of a cash drawer, by property index.
    /// </summary>
    public class CashDrawerProperties : INamedCashDrawerProperties
    {
        public const int PIDX_Claimed = 1;
        public const int PIDX_DeviceEnabled = 3;
        public const int PIDX_ResultCode = 6;
        public const int PIDX_State = 9;
        public const int PIDX_DeviceDescription = 1000002;
        public const int PIDX_DeviceName = 1000003;
        public const int PIDXCash_DrawerOpened = 1001;
        public const int PIDXCash_CapStatus = 1501;
        public const int PIDXCash_CapStatusMultiDrawerDetect = 1502;

        private readonly ConcurrentDictionary<int, int> _numbers = new ConcurrentDictionary<int, int>();
        private readonly ConcurrentDictionary<int, string> _strings = new ConcurrentDictionary<int, string>();

        public CashDrawerProperties()
        {
            State = ServiceStateConstants.Closed;
        }

        public INamedCashDrawerProperties ByName => this;

        public int GetNumber(int index) => _numbers.TryGetValue(index, out var value) ? value : 0;

        public void SetNumber(int index, int value) => _numbers[index] = value;

        public string GetString(int index) => _strings.TryGetValue(index, out var value) ? value : string.Empty;

        public void SetString(int index, string value) => _strings[index] = value;

        public bool DeviceEnabled
        {
            get => GetNumber(PIDX_DeviceEnabled) != 0;
            set => SetNumber(PIDX_DeviceEnabled, value ? 1 : 0);
        }

        public bool DrawerOpened
        {
            get => GetNumber(PIDXCash_DrawerOpened) != 0;
            set => SetNumber(PIDXCash_DrawerOpened, value ? 1 : 0);
        }

        public ServiceStateConstants State
        {
            get => (ServiceStateConstants)GetNumber(PIDX_State);
            set => SetNumber(PIDX_State, (int)value);
        }
    }
}

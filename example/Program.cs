// Plays the OPOS host (the control object a POS application drives), which doesn't run here.
using System;
using System.Globalization;
using CallaTra;
using Microsoft.Win32;
using static Upos.ServiceObject.CashDrawer.CashDrawerProperties;

namespace Example
{
    /// <summary>
    /// Rewrites the PosDrawer settings from the arguments, then runs the service object from
    /// OpenService to CloseService, printing each result code.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: VID and PID in hex, then ReadPollingRateInMilliseconds; any left out is left
        /// out of the settings too.
        /// </summary>
        public static int Main(string[] args)
        {
            // OpenService reads its settings from this path, which is built from the OPOS root,
            // the class CashDrawer and the name PosDrawer; writing under HKLM needs administrator
            // rights.
            const string key = @"SOFTWARE\OLEforRetail\ServiceOPOS\CashDrawer\PosDrawer";
            // Deleting first, with false so a missing key doesn't throw, removes values from an
            // earlier run, so an argument left out is really absent.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            using (var settings = Registry.LocalMachine.CreateSubKey(key))
            {
                var names = new[] { "VID", "PID", "ReadPollingRateInMilliseconds" };
                for (var i = 0; i < args.Length && i < names.Length; i++)
                {
                    // Arguments 0A1B 0C2D 250 store VID 2587, PID 3117 and a rate of 250; a 0x
                    // prefix on the hex values makes the parse throw FormatException, and
                    // arguments past the third are ignored.
                    var value = i < 2 ? int.Parse(args[i], NumberStyles.HexNumber) : int.Parse(args[i]);
                    settings.SetValue(names[i], value, RegistryValueKind.DWord);
                }
            }

            var so = new ZenteRoSO();
            var result = so.OpenService("CashDrawer", "PosDrawer", null);
            Console.WriteLine("OpenService {0}", result);
            if (result != 0)
            {
                return 1;
            }
            Console.WriteLine("DeviceName {0}", so.GetPropertyString(PIDX_DeviceName));
            Console.WriteLine("DeviceDescription {0}", so.GetPropertyString(PIDX_DeviceDescription));
            // Claiming has to come before enabling, since enabling an unclaimed device only sets
            // ResultCode to 103.
            Console.WriteLine("ClaimDevice {0}", so.ClaimDevice(1000));
            // SetPropertyNumber returns nothing, so the outcome is read back from ResultCode on
            // the next line.
            so.SetPropertyNumber(PIDX_DeviceEnabled, 1);
            Console.WriteLine("DeviceEnabled = 1: {0}", so.GetPropertyNumber(PIDX_ResultCode));
            Console.WriteLine("OpenDrawer {0}", so.OpenDrawer());
            Console.WriteLine("DrawerOpened {0}", so.GetPropertyNumber(PIDXCash_DrawerOpened));
            Console.WriteLine("WaitForDrawerClose {0}", so.WaitForDrawerClose(1000, 800, 200, 500));
            int numericData = 0;
            string stringData = string.Empty;
            Console.WriteLine("DirectIO {0}", so.DirectIO(0, ref numericData, ref stringData));
            so.SetPropertyNumber(PIDX_DeviceEnabled, 0);
            Console.WriteLine("DeviceEnabled = 0: {0}", so.GetPropertyNumber(PIDX_ResultCode));
            Console.WriteLine("ReleaseDevice {0}", so.ReleaseDevice());
            Console.WriteLine("CloseService {0}", so.CloseService());
            return 0;
        }
    }
}

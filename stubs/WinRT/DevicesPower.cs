// Stand-in for WinRT Windows.Devices.Power (Battery.GetDeviceSelector): a selector that
// Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(string) answers from /sys/class/power_supply.
namespace Windows.Devices.Power
{
    public sealed class Battery
    {
        internal const string Selector = "linux:/sys/class/power_supply type=Battery";

        private Battery() { }

        public static string GetDeviceSelector()
        {
            // A fixed selector naming a Linux folder, unlike Windows, which returns an AQS string.
            return Selector;
        }
    }
}

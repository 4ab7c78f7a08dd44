// Stand-in for WinRT Windows.Devices.Enumeration (DeviceInformation.FindAllAsync, DeviceInformationCollection, DeviceClass).
// Device presence comes from Linux itself: cameras are /dev/video*, microphones are capture PCMs under /proc/asound
// (card*/pcm*c), batteries (Windows.Devices.Power.Battery's selector) are /sys/class/power_supply/* whose type is Battery.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        AudioCapture,
        VideoCapture,
    }

    public sealed class DeviceInformationCollection
    {
        internal DeviceInformationCollection(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }

    public sealed class DeviceInformation
    {
        private DeviceInformation() { }

        public static Task<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass)
        {
            return Task.Run(() =>
            {
                switch (deviceClass)
                {
                    case DeviceClass.VideoCapture:
                        return new DeviceInformationCollection(Entries("/dev", "video*", false).Length);
                    case DeviceClass.AudioCapture:
                        var pcms = Entries("/proc/asound", "card*", true)
                            .SelectMany(card => Entries(card, "pcm*c", true));
                        return new DeviceInformationCollection(pcms.Count());
                    default:
                        throw new ArgumentOutOfRangeException(nameof(deviceClass));
                }
            });
        }

        public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            return Task.Run(() =>
            {
                if (aqsFilter == Windows.Devices.Power.Battery.Selector)
                {
                    var batteries = Entries("/sys/class/power_supply", "*", true)
                        .Count(dir => ReadTrimmed(Path.Combine(dir, "type")) == "Battery");
                    return new DeviceInformationCollection(batteries);
                }
                // Only Battery.Selector is recognised and any other AQS filter throws, whereas
                // WinRT evaluates the filter string and returns the devices it matches.
                throw new ArgumentException($"The device selector '{aqsFilter}' is not known to this stand-in.", nameof(aqsFilter));
            });
        }

        private static string[] Entries(string folder, string pattern, bool directories)
        {
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return directories ? Directory.GetDirectories(folder, pattern) : Directory.GetFileSystemEntries(folder, pattern);
        }

        private static string ReadTrimmed(string file)
        {
            try
            {
                return File.ReadAllText(file).Trim();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

// Stand-in for the 32feet.NET library (namespaces InTheHand.Net, InTheHand.Net.Bluetooth and
// InTheHand.Net.Sockets): only the members that the daemon calls, working on the radio file.
using System;
using System.Collections.Generic;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        readonly long value;

        internal BluetoothAddress(string text)
        {
            value = Convert.ToInt64(text.Replace(":", ""), 16);
        }

        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value.ToString("X12");
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid HumanInterfaceDevice = new Guid("00001124-0000-1000-8000-00805f9b34fb");
    }

    public class BluetoothRadio
    {
        public static BluetoothRadio PrimaryRadio
        {
            get { return System.IO.File.Exists(RadioFile.Path) ? new BluetoothRadio() : null; }
        }

        public BluetoothFactory StackFactory = new BluetoothFactory();
    }

    public class BluetoothFactory
    {
        public BluetoothSecurity BluetoothSecurity = new BluetoothSecurity();

        public Sockets.BluetoothClient CreateBluetoothClient()
        {
            return new Sockets.BluetoothClient();
        }
    }

    public class BluetoothSecurity
    {
        public void RemoveDevice(BluetoothAddress address)
        {
            RadioFile.Change(address, words =>
            {
                words.Remove("remembered");
                words.Remove("connected");
            });
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient : IDisposable
    {
        bool disposed;

        /// <summary>
        /// InquiryLength is only stored in this stub, and DiscoverDevices answers at once from the
        /// radio file; in 32feet.NET it sets how long the radio searches for devices.
        /// </summary>
        public TimeSpan InquiryLength { get; set; }

        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            if (disposed)
                throw new ObjectDisposedException("BluetoothClient");
            List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
            foreach (BluetoothDeviceInfo device in RadioFile.Devices())
            {
                if (found.Count < maxDevices && (device.Remembered ? remembered || authenticated : unknown))
                    found.Add(device);
            }
            return found.ToArray();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public class BluetoothDeviceInfo
    {
        readonly string address;
        internal List<string> words;

        internal BluetoothDeviceInfo(string line)
        {
            string[] parts = (line + ";").Split(';');
            address = parts[0].Trim();
            DeviceAddress = new BluetoothAddress(address);
            DeviceName = parts[1].Trim();
            words = new List<string>(parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }

        public bool Connected
        {
            get { return words.Contains("connected"); }
        }

        public bool Remembered
        {
            get { return words.Contains("remembered"); }
        }

        /// <summary>
        /// This stub ignores the service argument and only marks the device remembered, and also
        /// connected unless it is asleep; 32feet.NET asks the Bluetooth stack to enable or disable
        /// that service for the device.
        /// </summary>
        public void SetServiceState(Guid service, bool state)
        {
            RadioFile.Change(DeviceAddress, words =>
            {
                words.Remove("remembered");
                words.Remove("connected");
                if (state)
                    words.Add("remembered");
                if (state && !words.Contains("asleep"))
                    words.Add("connected");
            });
        }

        public override string ToString()
        {
            return address + ";" + DeviceName + ";" + string.Join(" ", words);
        }
    }
}

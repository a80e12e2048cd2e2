// Stand-in for the Bluetooth radio and the devices in its range: the text file named by the
// environment variable BLUETOOTH_RADIO. The radio is plugged in while the file exists; each line
// is one device, "address;name;words". The file is read on each call and written back whenever
// a device changes, so that a person can play the user's part by editing it.
using System;
using System.Collections.Generic;
using System.IO;
using InTheHand.Net;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    static class RadioFile
    {
        public static string Path
        {
            get { return Environment.GetEnvironmentVariable("BLUETOOTH_RADIO"); }
        }

        static string[] ReadLines()
        {
            try
            {
                return File.ReadAllLines(Path);
            }
            catch (IOException)
            {
                return new string[0];
            }
        }

        public static List<BluetoothDeviceInfo> Devices()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            foreach (string line in ReadLines())
            {
                if (line.Trim().Length > 0)
                    devices.Add(new BluetoothDeviceInfo(line));
            }
            return devices;
        }

        public static void Change(BluetoothAddress address, Action<List<string>> change)
        {
            string[] lines = ReadLines();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length > 0)
                {
                    BluetoothDeviceInfo device = new BluetoothDeviceInfo(lines[i]);
                    if (device.DeviceAddress.Equals(address))
                    {
                        change(device.words);
                        lines[i] = device.ToString();
                    }
                }
            }
            File.WriteAllLines(Path + ".new", lines);
            File.Move(Path + ".new", Path, true);
        }
    }
}

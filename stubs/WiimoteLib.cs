// Stand-in for WiimoteLib: only the members that the daemon calls. A Wiimote is found for each
// connected device of the radio file named as the Wii Remote's HID product.
using System;
using System.Collections.ObjectModel;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace WiimoteLib
{
    public class WiimoteException : Exception
    {
        public WiimoteException(string message) : base(message)
        {
        }
    }

    public class WiimoteCollection : Collection<Wiimote>
    {
        public void FindAllWiimotes()
        {
            foreach (BluetoothDeviceInfo device in RadioFile.Devices())
            {
                // This stub matches connected devices by name in the radio file; WiimoteLib
                // instead lists the system's HID devices and keeps those with the Wii Remote's
                // vendor and product IDs.
                if (device.Connected && device.DeviceName == "Nintendo RVL-CNT-01")
                    Add(new Wiimote(device.DeviceAddress));
            }
            if (Count == 0)
                throw new WiimoteException("No Wiimotes found in HID device list.");
        }
    }

    public class Wiimote : IDisposable
    {
        readonly BluetoothAddress address;
        bool open;

        internal Wiimote(BluetoothAddress address)
        {
            this.address = address;
            HIDDevicePath = "hid#" + address;
        }

        public string HIDDevicePath { get; }

        public void Connect()
        {
            foreach (BluetoothDeviceInfo device in RadioFile.Devices())
            {
                if (device.DeviceAddress.Equals(address) && device.Connected)
                    open = true;
            }
            if (!open)
                throw new WiimoteException("Error opening HID device " + HIDDevicePath);
        }

        public void SetLEDs(bool led1, bool led2, bool led3, bool led4)
        {
            if (!open)
                throw new WiimoteException("Wiimote is not connected");
            string leds = "leds=" + (led1 ? "1" : "0") + (led2 ? "1" : "0") + (led3 ? "1" : "0") + (led4 ? "1" : "0");
            RadioFile.Change(address, words =>
            {
                words.RemoveAll(word => word.StartsWith("leds="));
                words.Add(leds);
            });
        }

        public void Disconnect()
        {
            open = false;
        }

        public void Dispose()
        {
            open = false;
        }
    }
}

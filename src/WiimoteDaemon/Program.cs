/*
 * Runs an endless polling loop that pairs Nintendo Bluetooth controllers through the primary radio
 * and briefly opens each new one as a Wiimote to light its LEDs. Main waits for a radio and
 * creates a client each time one appears. It suspends new pairings while a process named in
 * config.ini (read once by ReadIni) is running. Each pass first scans remembered devices to unpair
 * stale ones, count down pending pairings and finish those that have connected. It then scans
 * unknown devices to start new pairings. Pending devices live in addresslist and timeoutFix, which
 * are always added to and removed from together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using WiimoteLib;
using System.Diagnostics;

namespace BTTest1
{
    /// <summary>
    /// Per-device pairing deadline: counter is the time left in the current 20-second window, and
    /// retryCount is the number of re-prompts still allowed once it runs out.
    /// </summary>
    class TimeoutRetry
    {
        public TimeSpan counter;
        public int retryCount;
        public TimeoutRetry(TimeSpan counter, int retryCount)
        {
            this.counter = counter;
            this.retryCount = retryCount;
        }
    }
    class Program
    {
        static void Main(string[] args)
        {
            BluetoothRadio primaryRadio = null;
            BluetoothClient bc = null;
            // Addresses whose HID service was enabled but that have not yet connected; each has a
            // matching timeoutFix entry, which the countdown's dictionary indexer relies on.
            List<BluetoothAddress> addresslist = new List<BluetoothAddress>();
            // HID device paths of Wiimotes already lit, so the same controller is not reopened
            // when another device connects later.
            List<string> connected = new List<string>();
            int wiimotesConnected = 0;
            WiimoteCollection wiimotes = new WiimoteCollection();
            List<string> windowTitles = new List<string>();

            // Reads config.ini from the working directory once; if the file is missing, the
            // exception is thrown here before the loop starts.
            ReadIni(windowTitles);


            Dictionary<BluetoothAddress, TimeoutRetry> timeoutFix = new Dictionary<BluetoothAddress, TimeoutRetry>();

            DateTime lastTime = DateTime.Now;
            TimeSpan deltaTime = new TimeSpan();
            bool printedPauseMessage = false;
            // Starts true so that the first pass with a radio builds the client, and the no-radio
            // message appears only after a radio that was in use is lost.
            bool bluetoothServiceBlocked = true;
            Process programRunning = null;

            while (true)
            {
                bool pause = false;
                bool addDeviceInMain = false;
                if (BluetoothRadio.PrimaryRadio == null)
                {
                    if (!bluetoothServiceBlocked)
                    {
                        bluetoothServiceBlocked = true;
                        Console.WriteLine("There is no available BT radio, please connect one");
                        if (bc != null)
                        {
                            bc.Dispose();
                            bc = null;
                        }
                    }
                    Thread.Sleep(3000);
                    continue;
                }
                else
                {
                    if (bluetoothServiceBlocked)
                    {
                        primaryRadio = BluetoothRadio.PrimaryRadio;



                        // The client is rebuilt whenever the radio returns, because the previous
                        // one was disposed when the radio disappeared.
                        bc = primaryRadio.StackFactory.CreateBluetoothClient();
                        // A one-second inquiry keeps both scans in each pass short.
                        bc.InquiryLength = new TimeSpan(0, 0, 1); //seconds
                        bluetoothServiceBlocked = false;

                    }
                    // With no tracked process, every configured name is searched; otherwise only
                    // the process found earlier is polled.
                    if (programRunning == null)
                    {
                        foreach (string windowTitle in windowTitles)
                        {
                            // An entry matches only if it equals the process name and also appears
                            // within that process's main window title.
                            Process[] procs = Process.GetProcessesByName(windowTitle);
                            foreach (Process proc in procs)
                            {
                                if (proc.MainWindowTitle.Contains(windowTitle))
                                {
                                    if (!printedPauseMessage)
                                    {
                                        programRunning = proc;
                                        printedPauseMessage = true;
                                        Console.WriteLine("Waiting for process '{0}' to close...", proc.MainWindowTitle);
                                    }
                                    
                                    pause = true;
                                    break;
                                }
                            }
                            // Every Process object except the one kept in programRunning is
                            // disposed.
                            foreach (Process proc in procs)
                            {
                                if (proc != programRunning)
                                {
                                    proc.Dispose();
                                }
                            }
                            if (pause)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Refresh updates the cached state before HasExited is read. Once the
                        // process has exited, pausing stops and "Resuming..." prints later in this
                        // same pass.
                        programRunning.Refresh();
                        if (programRunning.HasExited)
                        {
                            programRunning = null;
                        }
                        else
                        {
                            pause = true;
                        }
                    }

                    // First scan: remembered devices only, up to 16, without requiring
                    // authentication and excluding unknown ones.
                    BluetoothDeviceInfo[] discovered = bc.DiscoverDevices(16, false, true, false);

                    foreach (BluetoothDeviceInfo device in discovered)
                    {
                        if (device.DeviceName.StartsWith("Nintendo"))
                        {
                            if (!device.Connected)
                            {        
                                if (!addresslist.Contains(device.DeviceAddress))
                                {
                                    // A remembered Nintendo device that is disconnected and not
                                    // pending is unpaired, so the unknown-device scan below can
                                    // find it and pair it afresh.
                                    if (device.Remembered)
                                    {
                                        primaryRadio.StackFactory.BluetoothSecurity.RemoveDevice(device.DeviceAddress);
                                        Console.WriteLine(device.DeviceName + " eliminated");
                                        addDeviceInMain = true;
                                        if (wiimotesConnected > 0)
                                        {
                                            wiimotesConnected--;
                                        }
                                    }
                                }
                                else
                                {
                                    // The window is counted down by the previous pass's duration.
                                    // With the initial 20 s and 3 retries, retryCount becomes 2 at
                                    // 20 s, 1 at 40 s and 0 at 60 s, re-prompting each time; at 80
                                    // s it reaches -1 and the device is dropped.
                                    TimeSpan aux = timeoutFix[device.DeviceAddress].counter.Subtract(deltaTime);
                                    timeoutFix[device.DeviceAddress].counter = aux;
                                    if (aux.TotalSeconds <= 0)
                                    {
                                        --timeoutFix[device.DeviceAddress].retryCount;
                                        if (timeoutFix[device.DeviceAddress].retryCount >= 0)
                                        {
                                            Console.WriteLine("Please press 1+2 again to complete the connection process");
                                            timeoutFix[device.DeviceAddress].counter = new TimeSpan(0, 0, 20);
                                        }
                                        else
                                        {
                                            addresslist.Remove(device.DeviceAddress);
                                            timeoutFix.Remove(device.DeviceAddress);
                                            Console.WriteLine("Connection failed for the device, please try again.");

                                        }

                                    }
                                }
                            }
                            else if (device.Connected && addresslist.Contains(device.DeviceAddress))
                            {
                                // The pending device has connected, so it leaves both pending
                                // lists before the Wiimote search; if that search fails, the
                                // device is not retried through the timeout path.
                                addresslist.Remove(device.DeviceAddress);
                                timeoutFix.Remove(device.DeviceAddress);
                                try
                                {
                                    // Enumerates every Wiimote HID device present, not only this
                                    // one; failures surface as WiimoteException.
                                    wiimotes.FindAllWiimotes();
                                }
                                catch (WiimoteLib.WiimoteException)
                                {
                                    Console.WriteLine(device.DeviceName + " connection failed");

                                    continue;
                                }
                                Console.WriteLine(device.DeviceName + " succesfully connected");
                                wiimotesConnected++;
                                // Forgets recorded paths whose Wiimote is no longer enumerated, so
                                // a controller that returns under the same path is treated as new.
                                connected.RemoveAll(hidPath => {                             
                                    foreach(Wiimote wg in wiimotes)
                                        if (wg.HIDDevicePath == hidPath)
                                            return false;
                                    return true;
                                });
                                foreach (Wiimote wg in wiimotes)
                                {
                                    // Only controllers not seen before are opened; each gets all
                                    // four LEDs lit and its path recorded.
                                    if (!connected.Contains(wg.HIDDevicePath))
                                    {
                                        try
                                        {
                                            wg.Connect();
                                            wg.SetLEDs(true, true, true, true);
                                            connected.Add(wg.HIDDevicePath);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        finally
                                        {
                                            // Each opened Wiimote is disconnected and disposed
                                            // even after success, so lighting the LEDs is all that
                                            // is done with it. If Connect or SetLEDs fails, the
                                            // path stays unrecorded and is tried again on the next
                                            // connection.
                                            wg.Disconnect();
                                            wg.Dispose();
                                        }
                                    }
                                }
                                //now renew the list of connected wiimotes
                                wiimotes.Clear();
                            }
                        }
                    }
                    // After any unpairing, waits a second before continuing.
                    if (addDeviceInMain)
                        Thread.Sleep(1000); //wait for a second...
                    // While paused, the pass ends here, so no new pairings start; the countdown
                    // and completion steps above still run on each pass.
                    if (pause)
                    {
                        Thread.Sleep(3000);
                        continue;
                    }
                    if (printedPauseMessage)
                    {
                        Console.WriteLine("Resuming...");
                        printedPauseMessage = false;
                    }
                    // Second scan: unknown, unpaired devices only.
                    discovered = bc.DiscoverDevices(16, false, false, true);
                    //connecting
                    foreach (BluetoothDeviceInfo device in discovered)
                    {
                        if (device.DeviceName.StartsWith("Nintendo"))
                        {
                            if (!device.Connected)
                            {
                                // Registers the device as pending with a 20-second window and 3
                                // re-prompts, then enables its HID service to begin the
                                // connection.
                                addresslist.Add(device.DeviceAddress);
                                timeoutFix.Add(device.DeviceAddress, new TimeoutRetry(new TimeSpan(0, 0, 20), 3));
                                Console.WriteLine("Attempting to connect to " + device.DeviceName);
                                device.SetServiceState(BluetoothService.HumanInterfaceDevice, true);
                            }
                        }
                    }
                    Thread.Sleep(20);
                    // deltaTime spans the whole pass, scans included, and feeds the next
                    // countdown. Paused passes skip this step, so the first full pass after a
                    // pause measures the entire pause.
                    deltaTime = DateTime.Now.Subtract(lastTime);
                    lastTime = DateTime.Now;

                }
            }
        }
        static void ReadIni(List<string> windowTitles)
        {
            // The path is relative to the current directory.
            StreamReader sr = new StreamReader("config.ini");
            IniReaderState iniReaderState = IniReaderState.None;


            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().Trim();
                // Lines before one starting with [Programs] are skipped; from there on, every
                // non-empty line is added as a name.
                if (line.StartsWith("[Programs]"))
                {
                    iniReaderState = IniReaderState.Program;
                }
                switch (iniReaderState)
                {
                    case IniReaderState.Program:
                        if (line.Length > 0)
                            windowTitles.Add(line);
                        break;
                    default:
                        continue;
                }
            }
        }
    }
    /// <summary>
    /// Parser state for ReadIni: None skips lines and Program collects them.
    /// </summary>
    enum IniReaderState
    {
        None,
        Program
    }
}

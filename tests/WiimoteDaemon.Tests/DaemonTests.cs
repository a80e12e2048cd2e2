/*
 * End-to-end tests that start the daemon on a prepared radio file and check both what it prints
 * and how it rewrites the file. The cases cover a missing config.ini, new Wiimotes paired and lit,
 * a radio unplugged and replaced, a remembered but disconnected Wiimote removed and paired again,
 * a device WiimoteLib cannot find, and a sleeping Wiimote that never connects. The expected lines
 * follow the stubs: enabling the HID service adds remembered, plus connected unless the device is
 * asleep, and setting the LEDs adds a leds= word with one digit per LED.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace WiimoteDaemon.Tests
{
    public class DaemonTests
    {
        const string Attempting = "Attempting to connect to Nintendo RVL-CNT-01";
        /// <summary>
        /// Both strings must match the daemon's output character for character, including its
        /// spelling.
        /// </summary>
        const string Connected = "Nintendo RVL-CNT-01 succesfully connected";

        [Fact]
        public void StartNeedsConfigIni()
        {
            using (Daemon daemon = new Daemon("", false))
            {
                Assert.True(daemon.Process.WaitForExit(20000));
                Assert.Contains("config.ini", daemon.Process.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void PairsNewWiimotesAndLightsThem()
        {
            string keyboard = "11:22:33:44:55:66;Keyboard K380;";
            // The second Wiimote line has no words field; the stub's parsing appends a ';', so it
            // reads as an empty list.
            using (Daemon daemon = new Daemon("00:1F:32:00:00:01;Nintendo RVL-CNT-01;\n" + keyboard + "\n00:1F:32:00:00:02;Nintendo RVL-CNT-01\n"))
            {
                List<string> printed = daemon.WaitFor(Connected, 2);
                Assert.Equal(2, printed.Count(line => line == Attempting));
                Assert.DoesNotContain(printed, line => line.Contains("Keyboard"));
                // leds=1111 means all four LEDs are on, and the keyboard line comes back unchanged
                // because the daemon leaves it alone.
                daemon.WaitForRadio("00:1F:32:00:00:01;Nintendo RVL-CNT-01;remembered connected leds=1111", keyboard, "00:1F:32:00:00:02;Nintendo RVL-CNT-01;remembered connected leds=1111");
            }
        }

        [Fact]
        public void DropsTheRadioThatWentAwayAndCarriesOnWithTheNext()
        {
            using (Daemon daemon = new Daemon("00:1F:32:00:00:01;Nintendo RVL-CNT-01;\n"))
            {
                daemon.WaitFor(Connected);
                daemon.WaitForRadio("00:1F:32:00:00:01;Nintendo RVL-CNT-01;remembered connected leds=1111");
                // Without the file, PrimaryRadio returns null, which the daemon reports as no
                // radio.
                System.IO.File.Delete(daemon.RadioPath);
                daemon.WaitFor("There is no available BT radio, please connect one");
                // the first Wiimote was lit already: it keeps the LEDs that a game set since
                daemon.WriteRadio("00:1F:32:00:00:01;Nintendo RVL-CNT-01;remembered connected leds=1000\n00:1F:32:00:00:02;Nintendo RVL-CNT-01;\n");
                // WaitFor counts every line printed since start, so a count of 2 means the first
                // connection from before the unplug plus the new Wiimote.
                daemon.WaitFor(Connected, 2);
                daemon.WaitForRadio("00:1F:32:00:00:01;Nintendo RVL-CNT-01;remembered connected leds=1000", "00:1F:32:00:00:02;Nintendo RVL-CNT-01;remembered connected leds=1111");
            }
        }

        [Fact]
        public void ForgetsARememberedWiimoteThatIsNotConnectedAndPairsItAgain()
        {
            using (Daemon daemon = new Daemon("00:1F:32:00:00:01;Nintendo RVL-CNT-01;remembered\n00:1F:32:00:00:02;Nintendo RVL-CNT-01;remembered connected leds=1000\n"))
            {
                List<string> printed = daemon.WaitFor(Connected);
                // The exact list shows that the daemon removes the remembered, disconnected
                // Wiimote before pairing only that one, and prints nothing for the one already
                // connected, though its LEDs still go from 1000 to 1111.
                Assert.Equal(new[] { "Nintendo RVL-CNT-01 eliminated", Attempting, Connected }, printed);
                daemon.WaitForRadio("00:1F:32:00:00:01;Nintendo RVL-CNT-01;remembered connected leds=1111", "00:1F:32:00:00:02;Nintendo RVL-CNT-01;remembered connected leds=1111");
            }
        }

        [Fact]
        public void ReportsADeviceThatWiimoteLibCannotFind()
        {
            // The WiimoteLib stub does not match this name, so pairing succeeds on the radio but
            // no Wiimote is found and no leds word is written.
            using (Daemon daemon = new Daemon("00:1F:32:00:00:01;Nintendo RVL-CNT-01-TR\n"))
            {
                daemon.WaitFor("Nintendo RVL-CNT-01-TR connection failed");
                daemon.WaitForRadio("00:1F:32:00:00:01;Nintendo RVL-CNT-01-TR;remembered connected");
            }
        }
    }

    public class CountdownTests
    {
        [Fact]
        public void PromptsThreeTimesTwentySecondsApartThenGivesUp()
        {
            // The asleep word stops SetServiceState from adding connected, so the Wiimote is
            // remembered but never found by WiimoteLib.
            using (Daemon daemon = new Daemon("00:1F:32:00:00:01;Nintendo RVL-CNT-01;asleep\n"))
            {
                string prompt = "Please press 1+2 again to complete the connection process";
                daemon.WaitFor(prompt, 1, 30);
                Stopwatch watch = Stopwatch.StartNew();
                List<string> printed = daemon.WaitFor("Connection failed for the device, please try again.", 1, 70);
                // Counting from the first prompt, the second comes at 20 s, the third at 40 s and
                // the failure at 60 s; the range 55 to 65 allows five seconds either way.
                Assert.InRange(watch.Elapsed.TotalSeconds, 55, 65);
                // Take(5) checks only the first five lines, so anything printed after the failure
                // does not affect the test.
                Assert.Equal(new[] { "Attempting to connect to Nintendo RVL-CNT-01", prompt, prompt, prompt, "Connection failed for the device, please try again." }, printed.Take(5));
            }
        }
    }
}

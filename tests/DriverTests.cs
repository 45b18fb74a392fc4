/*
 * Drives AVSwitchCS against a Switcher listening on a local TCP port, through a Rig that records
 * the driver's reports as strings and can wait for a given one. Link reports read "status
 * CONNECTED" or "state 1", and route reports read output, input, unit and type, as in "4 7 1
 * AUDIO". The tests cover connecting, dropping and reconnecting over TCP, serial traffic through
 * the transmit delegate and SetSerialRx, status sweeps and the idle poll, and range checks per
 * model. They also check that each settings command is answered so that later commands still go
 * out, and that JANUSDEBUG switches debug lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AVProSwitcher;
using AVSwitchExample;
using Janus.Comms;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // AVSwitchCS driving the switcher stand-in
    public class DriverTests
    {
        /// <summary>
        /// Model values passed to the Rig and to setModule; the Rig's first argument is the output
        /// count, as the nine reports per type in the status test show.
        /// </summary>
        private const ushort SW62 = 0, OTHER = 1, MX1616 = 2;

        [Fact]
        public void TcpConnectionConnectsReportsADropAndConnectsAgain()
        {
            using (var rig = new Rig(9, OTHER))
            {
                // Creating the connection alone reports nothing within a second; the CONNECTED and
                // state events appear only after ConnectTcp.
                rig.Driver.CreateTCPConnection("localhost", (ushort)rig.Switcher.Port);
                Thread.Sleep(1000);
                Assert.Empty(rig.Events);

                rig.ConnectTcp();
                Assert.Equal(new[] { "status CONNECTED", "state 1" }, rig.Events);

                // The port is kept so that a new switcher can listen where the driver is still
                // trying to connect.
                int port = rig.Switcher.Port;
                rig.Switcher.Dispose();
                // A drop is reported as DISCONNECTED followed by state 0, in that order.
                rig.WaitFor("state 0");
                Assert.Equal(new[] { "status CONNECTED", "state 1", "status DISCONNECTED", "state 0" }, rig.Events);

                rig.ClearEvents();
                rig.Switcher = new Switcher(port, 9, TextWriter.Null);
                rig.Switcher.Start();
                // The driver reconnects on its own; ten seconds leave room for it to retry.
                rig.WaitFor("state 1", 10000);
                Assert.Equal(new[] { "status CONNECTED", "state 1" }, rig.Events);
            }
        }

        [Fact]
        public void SendingOverATcpLinkThatIsDownReportsNothingSent()
        {
            // Never connected, so both the blocking and the asynchronous send report a count of
            // zero through DataTX.
            var tcp = new TCPSocketClient();
            var sent = new List<int>();
            tcp.DataTX += (socket, count) => sent.Add(count);
            tcp.SendData(new byte[] { 1 });
            tcp.SendDataASync(new byte[] { 1 });
            Assert.Equal(new[] { 0, 0 }, sent);
        }

        [Fact]
        public void SerialConnectionSendsThroughTheTxDelegateAndTakesRepliesFromSetSerialRx()
        {
            using (var rig = new Rig(16, MX1616))
            {
                // Built before CreateSerialConnection so that the driver's serial traffic reaches
                // the switcher, as the log check below shows; the instance need not be kept.
                new SerialPort(rig.Driver, "127.0.0.1", rig.Switcher.Port);
                rig.Driver.CreateSerialConnection();
                rig.WaitFor("state 1");

                rig.Driver.SetOutputToInput(4, 7, 1, "AUDIO");
                rig.WaitFor("4 7 1 AUDIO");
                // The command as it arrived: the A01 prefix, OUT and the output, AS for audio on
                // this model, then IN and the input.
                Assert.Contains("received: A01SET OUT4 AS IN7", rig.SwitcherLog.ToString());
            }
        }

        [Fact]
        public void SerialReplySplitAfterItsCarriageReturnIsTakenWhole()
        {
            using (var rig = new Rig(9, OTHER))
            {
                // No switcher is involved here: the delegate captures what goes out, and replies
                // are fed in by hand.
                rig.Driver.TheSerialTXDelegate = text => rig.Record("tx " + text);
                rig.Driver.CreateSerialConnection();
                rig.Driver.SetOutputToInput(1, 2, 1, "VIDEO");
                // Outgoing commands end in CR LF.
                rig.WaitFor("tx A01SET OUT1 VS IN2\r\n");

                // The reply is fed split after its CR, with the LF in a second call, and the route
                // report awaited below must still come from it.
                rig.Driver.SetSerialRx("OUT1 VS IN2\r");
                rig.Driver.SetSerialRx("\n");
                rig.WaitFor("1 2 1 VIDEO");
            }
        }

        [Fact]
        public void GetStatusReportsEveryOutputAndThePollRepeatsItWhenIdle()
        {
            using (var rig = new Rig(9, OTHER))
            {
                rig.ConnectTcp();
                // One unit, so every report carries unit 1.
                rig.Driver.SetNumberOfUnits(1);
                rig.Driver.GetStatus();
                // The last output's AUDIO MV report is taken as the end of the sweep; nine reports
                // of each of the three types are then expected.
                rig.WaitFor("9 1 1 AUDIO MV");
                foreach (string type in new[] { "VIDEO", "AUDIO", "AUDIO MV" })
                {
                    Assert.Equal(9, rig.Events.Count(e => e.EndsWith(" 1 1 " + type)));
                }

                // With the events cleared, a second full sweep must arrive on its own within 15
                // seconds, from the idle poll rather than from a call.
                rig.ClearEvents();
                rig.WaitFor("9 1 1 AUDIO MV", 15000);
                Assert.Contains("1 1 1 VIDEO", rig.Events);
            }
        }

        [Fact]
        public void Mx1616StatusWithoutUnitsReportsUnitZeroForEveryType()
        {
            using (var rig = new Rig(16, MX1616))
            {
                rig.ConnectTcp();
                rig.Driver.GetStatus();
                // Without SetNumberOfUnits the reports carry unit 0.
                rig.WaitFor("16 1 0 AUDIO");
                // 32 is sixteen outputs times two types, each output routed from input 1 at unit
                // 0.
                Assert.Equal(32, rig.Events.Count(e => e.Contains(" 1 0 ")));
            }
        }

        [Fact]
        public void Sw62RepliesCompleteTheirMessages()
        {
            using (var rig = new Rig(2, SW62))
            {
                rig.ConnectTcp();
                rig.Driver.GetStatus();
                rig.Driver.SetOutputToInput(2, 6, 0, "VIDEO");
                rig.WaitFor("2 6 0 VIDEO", 3000);
                // Skip(2) drops the link events; the SW62 reports only VIDEO, one line per output,
                // and the route follows them, so the status replies did not hold up the queue.
                Assert.Equal(new[] { "1 1 0 VIDEO", "2 1 0 VIDEO", "2 6 0 VIDEO" }, rig.Events.Skip(2));
            }
        }

        [Fact]
        public void SetOutputToInputRoutesAndRefusesNumbersOutOfRangeForTheModel()
        {
            using (var rig = new Rig(16, MX1616))
            {
                rig.ConnectTcp();
                // Output 17, input 17 and unit 4 are each out of range for the MX1616, so none is
                // sent or reported; output 16, input 16 and unit 3 are the limits still accepted.
                rig.Driver.SetOutputToInput(17, 1, 1, "VIDEO");
                rig.Driver.SetOutputToInput(1, 17, 1, "VIDEO");
                rig.Driver.SetOutputToInput(1, 1, 4, "VIDEO");
                rig.Driver.SetOutputToInput(16, 16, 3, "AUDIO");
                rig.Driver.SetOutputToInput(2, 3, 1, "AUDIO MV");
                rig.WaitFor("2 3 1 AUDIO MV");
                Assert.Equal(new[] { "16 16 3 AUDIO", "2 3 1 AUDIO MV" }, rig.Events.Skip(2));
                string log = rig.SwitcherLog.ToString();
                Assert.DoesNotContain("IN17", log);
                Assert.DoesNotContain("OUT17", log);
                Assert.DoesNotContain("A04", log);

                // With the model set to OTHER, output 10 is refused while input 10 is still
                // accepted.
                rig.Driver.setModule(OTHER);
                rig.Driver.SetOutputToInput(10, 1, 1, "VIDEO");
                rig.Driver.SetOutputToInput(9, 10, 1, "AUDIO");
                rig.WaitFor("9 10 1 AUDIO");
                Assert.DoesNotContain("OUT10", rig.SwitcherLog.ToString());
                // AUDIO goes out as EAS for this model, where the MX1616 sent AS.
                Assert.Contains("received: A01SET OUT9 EAS IN10", rig.SwitcherLog.ToString());
            }
        }

        // The output, front panel, multiviewer and video wall commands: each reaches the switcher and its
        // reply completes it, so the route queued after them comes back without a time-out or a reconnect
        private static void AssertEachCompletes(Rig rig, params string[] received)
        {
            // Queued behind the commands under test, so if any of them went unanswered this route
            // would not come back within 4.5 seconds.
            rig.Driver.SetOutputToInput(1, 2, 1, "VIDEO");
            rig.WaitFor("1 2 1 VIDEO", 4500);
            Assert.DoesNotContain("status DISCONNECTED", rig.Events);
            string log = rig.SwitcherLog.ToString();
            foreach (string line in received)
            {
                // CRs are stripped so that each expected line can be matched together with its
                // newline, which stops an expected line matching only the start of a longer one.
                Assert.Contains("received: " + line + "\n", log.Replace("\r", ""));
            }
        }

        [Fact]
        public void OutputAndAudioSettingsEachComplete()
        {
            using (var rig = new Rig(16, MX1616))
            {
                rig.ConnectTcp();
                rig.Driver.SetHDMIstreamMX1616(16, 0, 1);
                rig.Driver.SetHDBTstreamMX1616(16, 1, 1);
                // LEN8 in the expected header is the eight characters of POWER ON, which then
                // arrives as a line of its own.
                rig.Driver.SendPassthroughMX1616(16, "POWER ON", 1, 9600);
                rig.Driver.SetAudioExEnDis(16, 1, 1);
                rig.Driver.SetAudioExSetting(2, 1);
                rig.Driver.SetAudioExModeMX1616(1, 1);
                AssertEachCompletes(rig, "A01SET OUT16 HP STREAM OFF", "A01SET OUT16 TP STREAM ON",
                    "A01SET RS PTH OUT16 LEN8 BR9600", "POWER ON", "A01SET OUT16 EXA EN", "A01SET EXA MODE2", "A01SET EXAMX  MODE1");
            }
        }

        [Fact]
        public void FrontPanelSettingsEachComplete()
        {
            using (var rig = new Rig(9, OTHER))
            {
                rig.ConnectTcp();
                rig.Driver.SetKeylock(1, 1);
                // The setting type picks the command: DISPLAY with 3 gives LCD DP MODE3, and TIME
                // with 30 gives LCD ON T30.
                rig.Driver.SetLcdSetting(3, "DISPLAY", 1);
                rig.Driver.SetLcdSetting(30, "TIME", 1);
                AssertEachCompletes(rig, "A01SET KEY LOCK ON", "A01SET LCD DP MODE3", "A01SET LCD ON T30");
            }
        }

        [Fact]
        public void MultiviewerSettingsEachComplete()
        {
            using (var rig = new Rig(9, OTHER))
            {
                rig.ConnectTcp();
                rig.Driver.SetMVSetting("2", "MODE", 1);
                rig.Driver.SetMVSetting("3", "WIDTH", 1);
                // Commas in the source list and in the colour come out as dots, so 1,2,3,4 becomes
                // QVW VS 1.2.3.4.
                rig.Driver.SetMVSetting("1,2,3,4", "SOURCE", 1);
                rig.Driver.SetMVSetting("255,0,0", "COLOR", 1);
                rig.Driver.SetPrevChannel(4, 1);
                AssertEachCompletes(rig, "A01SET MVW MODE2", "A01SET BLW 3", "A01SET QVW VS 1.2.3.4", "A01SET BLC 255.0.0", "A01SET PVW IN4");
            }
        }

        [Fact]
        public void VideoWallCommandsEachComplete()
        {
            // The same video wall commands and expected lines hold for the MX1616 and for OTHER.
            foreach (ushort model in new[] { MX1616, OTHER })
            {
                using (var rig = new Rig(16, model))
                {
                    rig.ConnectTcp();
                    rig.Driver.SetVideoWallPreset(2, 1);
                    rig.Driver.RecallVideoWallPreset(2, 1);
                    rig.Driver.SetVideoWall("SET VW MODE1", 1);
                    AssertEachCompletes(rig, "A01SET VW SSM2", "A01SET VW PSM2", "A01SET VW MODE1");
                }
            }
        }

        [Fact]
        public void ConsoleCommandTurnsDebugLinesOnAndOff()
        {
            // No connection is needed: with debugging on, SetNumberOfUnits alone writes a
            // MessageSendHeartbeat debug line that carries the unit count.
            var driver = new AVSwitchCS();
            var console = new StringWriter();
            // Console output is captured here and restored in finally, so a failing step still
            // gives the real console back.
            TextWriter previous = System.Console.Out;
            System.Console.SetOut(console);
            try
            {
                driver.ConsoleCommand("JANUSDEBUG -all -on");
                driver.SetNumberOfUnits(1);
                driver.ConsoleCommand("JANUSDEBUG -all -off");
                driver.SetNumberOfUnits(2);
                // Switching by the driver's DebugSystem name acts like -all for this driver: the
                // line for 3 appears and the line for 4 does not.
                driver.ConsoleCommand("JANUSDEBUG -name " + driver.DebugSystem + " -on");
                driver.SetNumberOfUnits(3);
                driver.ConsoleCommand("JANUSDEBUG -name " + driver.DebugSystem + " -off");
                driver.SetNumberOfUnits(4);
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            string lines = console.ToString();
            // Debug lines carry the driver's type name followed by " (".
            Assert.Contains("AVSwitchSharp.AVSwitchCS (", lines);
            Assert.Contains("MessageSendHeartbeat num 1", lines);
            Assert.DoesNotContain("MessageSendHeartbeat num 2", lines);
            Assert.Contains("MessageSendHeartbeat num 3", lines);
            Assert.DoesNotContain("MessageSendHeartbeat num 4", lines);
        }
    }
}

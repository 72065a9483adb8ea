using System;
using System.Linq;
using System.Windows.Forms;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.SmartClassFiber;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S49 and ShowDiagnostics of S14: the diagnostics window of an SCF link, under Xvfb, against
    /// the simulated SCF device.
    /// </summary>
    public class ScfDiagnosticsTests
    {
        /// <summary>
        /// Runs the action on the window's own thread and gives the texts listed, without the time.
        /// </summary>
        static string[] OnWindow(SmartFiberDiag window, Action action)
        {
            return (string[])window.Invoke(new Func<string[]>(() =>
            {
                action();
                return ((ListBox)window.Controls["lbOutput"]).Items.Cast<string>()
                    .Select(line => line.Substring(line.IndexOf("] ") + 2)).ToArray();
            }));
        }

        [Fact]
        public void S49_HostShowsTheWindowThatListsTrafficSendsClearsAndHidesOutgoing()
        {
            int port = ScfChain.FreePort();
            using (var device = new SimulatedScfDevice("P5000i", "SN-S49", "2.7.1", HardwareIDs.Dolphin.Single()))
            using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
            {
                var streams = new SCFBinaryMsgStreamDiscovery(tcp);
                device.ConnectTcp(port);
                var stream = MeterSession.WaitFor(() => streams.GetAvailableItems().FirstOrDefault());
                var window = MeterSession.WaitFor(() => stream.DiagWindow);
                var host = new DolphinDeviceHost(new DolphinDevInterface(stream));
                var command = window.Controls["cmbCommand"];
                var send = (Button)window.Controls["btnSend"];
                var clear = (Button)window.Controls["btnClear"];
                var showOutgoing = (CheckBox)window.Controls["showOutgoingChkBx"];

                host.ShowDiagnostics(true);
                MeterSession.WaitFor(() => window.IsLoaded);
                Assert.Equal("P5000i 127.0.0.1:" + port, (string)window.Invoke(new Func<string>(() => window.Text)));

                // Traffic in and out is listed, whoever sends. The host asks for its thresholds
                // without waiting, so their replies are awaited first; a command is listed from
                // the sending thread and its reply from the reading thread, in either order.
                MeterSession.WaitFor(() => OnWindow(window, () => { }).Any(line => line.StartsWith("YELLOWTHRESHOLD =")));
                Assert.Equal("12", host.SendAndReceive("EXP", "12", 2000).Response);
                var lines = MeterSession.WaitFor(() =>
                {
                    var listed = OnWindow(window, () => { });
                    return listed.Contains("EXP 12") && listed.Contains("EXP = 12") ? listed : null;
                });
                Assert.Equal(new[] { "EXP 12", "EXP = 12" }, lines.Skip(lines.Length - 2).OrderBy(line => line, StringComparer.Ordinal));

                // Clear List empties the list; Send sends the typed command and its reply is listed.
                Assert.Empty(OnWindow(window, () => clear.PerformClick()));
                OnWindow(window, () => { command.Text = "SNO"; send.PerformClick(); });
                MeterSession.WaitFor(() => OnWindow(window, () => { }).Length == 2);
                Assert.Equal(new[] { "SNO", "SNO = SN-S49" }, OnWindow(window, () => { }));

                // Without Show Outgoing only the reply is listed; with it the command is again.
                OnWindow(window, () => { showOutgoing.Checked = false; command.Text = "MOD"; send.PerformClick(); });
                MeterSession.WaitFor(() => OnWindow(window, () => { }).Length == 3);
                OnWindow(window, () => { showOutgoing.Checked = true; command.Text = "VER"; send.PerformClick(); });
                MeterSession.WaitFor(() => OnWindow(window, () => { }).Length == 5);
                Assert.Equal(new[] { "SNO", "SNO = SN-S49", "MOD = P5000i", "VER", "VER = 2.7.1" }, OnWindow(window, () => { }));

                host.ShowDiagnostics(false);
                MeterSession.WaitFor(() => !(bool)window.Invoke(new Func<bool>(() => window.Visible)));
            }
        }
    }
}

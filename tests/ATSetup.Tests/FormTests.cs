/*
 * Drives Form1 through its controls with PerformClick and checks what reaches a fake device. For
 * network tests, Module answers on a loopback UDP port. For the serial test, socat links two
 * pseudo-terminals. Each Form1 binds UDP port 8001 when it is shown, so the tests run one at a
 * time. wait pumps the message loop so that queued UI-thread work and timer ticks run while a test
 * is waiting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATSetup.Tests
{
    /// <summary>A module on 127.0.0.1: records each line it gets and answers it.</summary>
    class Module : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; Port reports it so the form can be pointed there.
        /// </summary>
        public UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public List<string> received = new List<string>();
        /// <summary>
        /// Called on the module's receive thread for each datagram, before the answer is sent.
        /// </summary>
        public Action<string> onLine = text => { };

        public Module()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        string text = Encoding.UTF8.GetString(client.Receive(ref from));
                        lock (received) received.Add(text);
                        onLine(text);
                        Thread.Sleep(20); // a module takes a moment to answer
                        // The search keyword "wifi232" gets a line naming the module, and anything
                        // else gets "+ok".
                        byte[] answer = Encoding.UTF8.GetBytes(text == "wifi232" ? "127.0.0.1,ACCF23000001,wifi232\r\n" : "+ok\r\n");
                        client.Send(answer, answer.Length, from);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public string Port => ((IPEndPoint)client.Client.LocalEndPoint).Port.ToString();

        // udpSend sends through every network interface, so a line may come more than once
        public string[] lines()
        {
            // Drops only neighbouring repeats, so ["a","a","b"] becomes ["a","b"]; the same line
            // sent twice in a row on purpose would also collapse to one.
            lock (received) return received.Where((t, i) => i == 0 || received[i - 1] != t).ToArray();
        }

        public void Dispose() => client.Close();
    }

    public class FormTests : IDisposable
    {
        Form1 form = new Form1();

        /// <summary>
        /// Show raises Form1_Load, which restores settings and starts the UDP reader.
        /// </summary>
        public FormTests() => form.Show();

        public void Dispose()
        {
            form.Close();
            form.Dispose();
        }

        /// <summary>
        /// Polls for up to 5 s. DoEvents lets BeginInvoke callbacks and form timer ticks run on
        /// this thread, and the final assert fails the test if done never became true.
        /// </summary>
        static void wait(Func<bool> done)
        {
            int end = Environment.TickCount + 5000;
            while (!done() && Environment.TickCount < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        // lets late replies and copies arrive
        static void settle()
        {
            int end = Environment.TickCount + 500;
            wait(() => Environment.TickCount > end);
        }

        /// <summary>
        /// Looks up a generated send-row control by its name plus row number.
        /// </summary>
        Control row(string name, int i) => form.commonOprate.Controls[name + i];

        /// <summary>
        /// A null entry leaves that row empty and unticked; an empty string gives a ticked row with
        /// no text.
        /// </summary>
        void rows(params string[] texts)
        {
            for (int i = 1; i <= 4; i++)
            {
                row("sendBox", i).Text = texts[i - 1] ?? "";
                ((CheckBox)row("checkBox", i)).Checked = texts[i - 1] != null;
            }
        }

        /// <summary>
        /// Targets the module by unicast and turns off looping and the pause between lines, so a
        /// batch runs once and quickly.
        /// </summary>
        void connect(Module module)
        {
            form.conType.SelectedIndex = 1;
            form.netPort.Text = module.Port;
            form.ipList.Text = "127.0.0.1";
            form.netOpen.PerformClick();
            form.delayTime.Text = "0";
            form.loopSend.Checked = false;
        }

        [Fact]
        public void settingsSurviveARestart()
        {
            // Switches to English first, so after the restart the restored lang caption should
            // reapply English and batchSend should read "Batch send".
            if (form.lang.Text == "English") form.lang.PerformClick();
            form.keyWords.Text = "key1";
            form.parity.Text = "Even";
            form.loopSend.Checked = true;
            rows(null, "AT+X", null, null);
            form.clearButton.PerformClick();
            foreach (string text in new[] { "AT+A", "AT+B" })
            {
                form.atText.Text = text;
                form.addButton.PerformClick();
            }
            // Closing the form saves its settings; the new form below must load them back.
            Dispose();

            form = new Form1();
            form.Show();
            Assert.Equal(new[] { "key1", "Even", "AT+X", "1", "Batch send" },
                new[] { form.keyWords.Text, form.parity.Text, row("sendBox", 2).Text, row("sendBox", 2).Tag.ToString(), form.batchSend.Text });
            Assert.True(form.loopSend.Checked);
            Assert.False(((CheckBox)row("checkBox", 1)).Checked);
            Assert.Equal(new[] { "AT+A", "AT+B" }, form.custom.Controls.Cast<Control>().Select(c => c.Text));
            Assert.Equal("2", form.atText.Tag);
        }

        [Fact]
        public void languageSwitchesBothWays()
        {
            // Starts from the Chinese captions, so the first click switches to English.
            if (form.lang.Text == "中文") form.lang.PerformClick();
            Func<string[]> captions = () => new[] { form.lang.Text, form.label2.Text, form.tabPage2.Text, row("send", 1).Text, form.label1.Text };
            form.lang.PerformClick();
            Assert.Equal(new[] { "中文", "Port", "Network", "Send", "Interval(ms)" }, captions());
            form.lang.PerformClick();
            Assert.Equal(new[] { "English", "串口", "网络", "发送", "间隔(ms)" }, captions());
        }

        [Fact]
        public void serialPortSendsAndLogsReplies()
        {
            // Links left behind by an earlier run would be reused by the new socat instance.
            File.Delete("/tmp/atsetupA"); // a killed socat leaves its links
            File.Delete("/tmp/atsetupB");
            // socat joins two pseudo-terminals: the form opens atsetupA, and the test plays the
            // device on atsetupB.
            var socat = Process.Start("socat", "pty,raw,echo=0,link=/tmp/atsetupA pty,raw,echo=0,link=/tmp/atsetupB");
            try
            {
                wait(() => File.Exists("/tmp/atsetupA") && File.Exists("/tmp/atsetupB"));
                form.conType.SelectedIndex = 0;
                form.port.Text = "/tmp/atsetupA";
                form.openClose.PerformClick();
                Assert.True(form.serialPort.IsOpen);
                using (var module = new FileStream("/tmp/atsetupB", FileMode.Open))
                {
                    rows("AT+NAME", null, null, null);
                    ((Button)row("send", 1)).PerformClick();
                    var buffer = new byte[64];
                    // The read runs on a task so that a missing write fails the test after 5 s
                    // instead of hanging it.
                    var read = Task.Run(() => module.Read(buffer, 0, 64));
                    Assert.True(read.Wait(5000));
                    Assert.Equal("AT+NAME\r\n", Encoding.ASCII.GetString(buffer, 0, read.Result));
                    form.sendFlag = false;
                    // 9 is the byte length of "+ok=abc\r\n".
                    module.Write(Encoding.ASCII.GetBytes("+ok=abc\r\n"), 0, 9);
                    module.Flush();
                    wait(() => form.sendFlag && form.log.Text.Contains("+ok=abc"));
                }
                form.openClose.PerformClick();
                Assert.False(form.serialPort.IsOpen);

                int logged = form.log.TextLength;
                // Opening a port that does not exist must fail, leave the port closed and add an
                // error to the log.
                form.port.Text = "/tmp/atsetupMissing";
                form.openClose.PerformClick();
                Assert.False(form.serialPort.IsOpen);
                Assert.True(form.log.TextLength > logged);
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void searchListsTheModuleOnceAndSendsToIt()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Points search at loopback so that the broadcast reaches the Module.
            config.AppSettings.Settings["broadcast"].Value = "127.0.0.1";
            config.Save();
            using (var module = new Module())
            {
                form.conType.SelectedIndex = 1;
                form.keyWords.Text = "wifi232";
                form.netPort.Text = module.Port;
                form.ipList.Items.Clear();
                form.search.PerformClick();
                wait(() => form.ipList.Items.Count > 0);
                // Waits for duplicate answers, which may arrive through several interfaces, before
                // checking the list holds one entry.
                settle();
                Assert.Equal(new object[] { "127.0.0.1" }, form.ipList.Items.Cast<object>());

                form.ipList.SelectedIndex = 0;
                form.netOpen.PerformClick();
                form.sendFlag = false;
                rows("AT+NAME", null, null, null);
                ((Button)row("send", 1)).PerformClick();
                wait(() => form.sendFlag && form.log.Text.Contains("+ok"));
                // The search line has no CR LF, while a row send does.
                Assert.Equal(new[] { "wifi232", "AT+NAME\r\n" }, module.lines());
            }
        }

        [Fact]
        public void batchSendsTickedRowsInOrder()
        {
            using (var module = new Module())
            {
                connect(module);
                // Row 2 gets text but stays unticked, and row 3 is ticked but empty; neither is
                // expected to be sent.
                form.delayTime.Text = ""; // left empty: no pause
                rows("AT+A", null, "", "AT+D");
                row("sendBox", 2).Text = "AT+B";
                form.batchSend.PerformClick();
                wait(() => module.lines().Contains("AT+D\r\n"));
                Assert.Equal(new[] { "AT+A\r\n", "AT+D\r\n" }, module.lines());
                Assert.True(form.selectAll.Enabled && row("send", 1).Enabled);
            }
        }

        [Fact]
        public void stopClickEndsTheBatchBeforeTheNextLine()
        {
            using (var module = new Module())
            {
                connect(module);
                rows("AT+1", "AT+2", null, null);
                int lines = 0;
                // The first line received triggers a second batchSend click. It is queued onto the
                // UI thread because onLine runs on the module's thread, and Interlocked counts
                // lines across the two threads.
                module.onLine = text =>
                {
                    if (Interlocked.Increment(ref lines) == 1)
                        form.BeginInvoke(new Action(() => form.batchSend.PerformClick()));
                };
                form.batchSend.PerformClick();
                settle();
                Assert.Equal(new[] { "AT+1\r\n" }, module.lines());
                Assert.True(form.selectAll.Enabled);
            }
        }

        [Fact]
        public void commonButtonsAddSendAndClear()
        {
            using (var module = new Module())
            {
                connect(module);
                form.clearButton.PerformClick();
                // The empty text is ignored and "AT+5" is refused as a fifth button, leaving four.
                foreach (string text in new[] { "", "AT+1", "AT+2", "AT+3", "AT+4", "AT+5" })
                {
                    form.atText.Text = text;
                    form.addButton.PerformClick();
                }
                Assert.Equal(new[] { "AT+1", "AT+2", "AT+3", "AT+4" }, form.custom.Controls.Cast<Control>().Select(c => c.Text));
                Assert.Equal(new System.Drawing.Point(140, 43), form.custom.Controls["custom4"].Location);
                Assert.Equal("4", form.atText.Tag);
                ((Button)form.custom.Controls[1]).PerformClick();
                wait(() => module.lines().Length == 1);
                Assert.Equal("AT+2\r\n", module.lines()[0]);
                form.clearButton.PerformClick();
                Assert.Empty(form.custom.Controls);
                Assert.Equal("0", form.atText.Tag);
            }
        }

        [Fact]
        public void selectAllTicksEveryRow()
        {
            rows(null, null, null, null);
            form.selectAll.PerformClick();
            // selectAll ticks every row, and each tick box handler then sets its row's tag to "1".
            Assert.All(Enumerable.Range(1, 4), i => Assert.Equal("1", row("sendBox", i).Tag.ToString()));
            ((CheckBox)row("checkBox", 2)).Checked = false;
            Assert.Equal("0", row("sendBox", 2).Tag.ToString());
        }

        [Fact]
        public void clearEmptiesTheLog()
        {
            Form1.logAdd("text\n", form, System.Drawing.Color.Black);
            form.clear.PerformClick();
            Assert.Equal("", form.log.Text);
        }
    }
}

/*
 * Provides a window for sending text lines to a device over a serial port or over UDP, and for
 * logging what comes back. Outgoing lines from the fixed send rows, the user-added buttons and the
 * network search all go through sendButton. sendButton picks the serial port or a UDP endpoint
 * according to conType. Replies arrive in two ways: a 50 ms timer polls the serial port on the UI
 * thread, and a background thread reads UDP port 8001 and hands each datagram to the UI thread.
 * Both paths go through received, which logs the reply and raises sendFlag.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using wifi232;

namespace ATSetup
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One slot per network interface that exists when the form is built; the array is handed
        /// to the udp helper through this form.
        /// </summary>
        internal UdpClient[] udpClientSend = new UdpClient[NetworkInterface.GetAllNetworkInterfaces().Length];
        /// <summary>
        /// Unicast target for normal sends; stays null until netOpen_Click runs, and sendButton
        /// treats null as not connected.
        /// </summary>
        internal IPEndPoint ipEndPointSend;
        /// <summary>
        /// Broadcast target, set only by search_Click; sendButton checks it instead of
        /// ipEndPointSend when broadcast is true.
        /// </summary>
        internal IPEndPoint ipEndPointAll;
        /// <summary>
        /// Raised by received on each incoming reply; the tests clear it and then wait for it to
        /// become true again.
        /// </summary>
        internal bool sendFlag;
        internal SerialPort serialPort = new SerialPort();
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and can write to the log
        /// without Invoke.
        /// </summary>
        private Timer serialTimer = new Timer { Interval = 50 };
        /// <summary>
        /// Bound to port 8001 in Form1_Load and closed in Form1_FormClosing, which is what ends
        /// udpRead's loop.
        /// </summary>
        private UdpClient udpReceive;

        /// <summary>
        /// Builds four send rows below the designer controls, each made of a text box, a tick box
        /// and a send button.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            for (int i = 1; i <= 4; i++)
            {
                // Rows sit 25 px apart, so row 1 is at y=25 and row 4 at y=100; Tag starts at 0
                // and the tick box handler rewrites it (the tests expect "1" when ticked and "0"
                // when unticked).
                TextBox sendBox = new TextBox { Name = "sendBox" + i, Tag = 0, Location = new Point(6, 25 * i), Size = new Size(240, 21) };
                CheckBox checkBox = new CheckBox { Name = "checkBox" + i, Location = new Point(252, 25 * i), Size = new Size(20, 20) };
                Button send = new Button { Name = "send" + i, Text = "发送", Location = new Point(276, 25 * i - 1) };
                // sendBox is declared inside the loop body, so each lambda captures its own row's
                // box rather than the last one.
                checkBox.CheckedChanged += (s, e) => batch.changeBoxTag(this, s, sendBox);
                // The row's text is sent with a CR LF appended.
                send.Click += (s, e) => sendButton(sendBox.Text + "\r\n", false);
                commonOprate.Controls.AddRange(new Control[] { sendBox, checkBox, send });
            }
            serialTimer.Tick += serialTimer_Tick;
        }

        /// <summary>
        /// Moves the caret to the end before setting the colour, so only the appended text takes
        /// that colour.
        /// </summary>
        public static void logAdd(string text, Form1 form, Color color)
        {
            form.log.SelectionStart = form.log.TextLength;
            form.log.SelectionColor = color;
            form.log.AppendText(text);
        }

        /// <summary>
        /// conType index 0 means serial and index 1 means network. A send is logged only after a
        /// transport accepted it; otherwise only "Not connected" is logged.
        /// </summary>
        public void sendButton(string data, bool broadcast)
        {
            if (conType.SelectedIndex == 0 && serialPort.IsOpen)
            {
                serialPort.Write(data);
            }
            else if (conType.SelectedIndex == 1 && (broadcast ? ipEndPointAll : ipEndPointSend) != null)
            {
                // The "broadcast" tag tells the udp helper to use ipEndPointAll; an empty tag
                // means the unicast endpoint.
                udp.udpSend(this, data, broadcast ? "broadcast" : "");
            }
            else
            {
                logAdd("Not connected\n", this, Color.Red);
                return;
            }
            // TrimEnd drops the trailing CR LF so each log entry ends with exactly one newline.
            logAdd(">> " + data.TrimEnd() + "\n", this, Color.Blue);
        }

        internal void bt_click(object sender, EventArgs e)
        {
            // User-added buttons send their own caption as the command.
            sendButton(((Button)sender).Text + "\r\n", false);
        }

        /// <summary>
        /// Shared by the serial timer and the UDP reader, and always called on the UI thread.
        /// </summary>
        private void received(string text)
        {
            logAdd("<< " + text.TrimEnd() + "\n", this, Color.Green);
            sendFlag = true;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            port.Items.AddRange(SerialPort.GetPortNames());
            config.setConfig(this);
            // port.Tag is the port name restored by config.setConfig; it is copied into the box
            // even if that port is not in the list.
            port.Text = port.Tag.ToString();
            // The lang button shows the language to switch to, so a restored "中文" caption means
            // English was active and its captions must be reapplied.
            if (lang.Text == "中文")
            {
                batch.changeLang(this, "en");
            }
            udpReceive = new UdpClient(8001);
            // A background thread, so it does not keep the process alive after the form closes.
            new System.Threading.Thread(udpRead) { IsBackground = true }.Start();
        }

        private void udpRead()
        {
            while (true)
            {
                try
                {
                    IPEndPoint from = null;
                    // Receive blocks until a datagram arrives; from is filled with the sender's
                    // address.
                    string text = Encoding.UTF8.GetString(udpReceive.Receive(ref from));
                    // Controls may only be touched on the UI thread, so the log and list updates
                    // are queued there.
                    BeginInvoke(new Action(() =>
                    {
                        received(text);
                        // Each address is listed once, even if a module answers several times or
                        // on several interfaces.
                        if (!ipList.Items.Contains(from.Address.ToString()))
                        {
                            ipList.Items.Add(from.Address.ToString());
                        }
                    }));
                }
                catch (SocketException)
                {
                    // Mono may end a blocking Receive early; wait for the next datagram
                }
                catch (Exception)
                {
                    return; // closed with the form
                }
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Settings are saved first; closing udpReceive then makes the blocking Receive throw,
            // which ends udpRead.
            config.saveConfig(this);
            udpReceive.Close();
            serialPort.Close();
        }

        /// <summary>
        /// Toggles the port. A parse error in the settings boxes, or a failed Open, is logged in
        /// red, and the port stays closed.
        /// </summary>
        private void openClose_Click(object sender, EventArgs e)
        {
            try
            {
                if (serialPort.IsOpen)
                {
                    // The timer is stopped before Close so no tick reads from a port that is
                    // closing.
                    serialTimer.Stop();
                    serialPort.Close();
                    logAdd(serialPort.PortName + " closed\n", this, Color.Black);
                    return;
                }
                serialPort.PortName = port.Text;
                serialPort.BaudRate = int.Parse(band.Text);
                // Enum.Parse needs the box text to match an enum member name such as "Even" or
                // "One".
                serialPort.Parity = (Parity)Enum.Parse(typeof(Parity), parity.Text);
                serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBit.Text);
                serialPort.DataBits = int.Parse(dataBits.Text);
                serialPort.Open();
                serialTimer.Start();
                logAdd(serialPort.PortName + " opened\n", this, Color.Black);
            }
            catch (Exception ex)
            {
                logAdd(ex.Message + "\n", this, Color.Red);
            }
        }

        private void serialTimer_Tick(object sender, EventArgs e)
        {
            // ReadExisting returns whatever bytes have arrived, so one reply can be split over
            // several ticks and logged as several entries.
            if (serialPort.IsOpen && serialPort.BytesToRead > 0)
            {
                received(serialPort.ReadExisting());
            }
        }

        private void search_Click(object sender, EventArgs e)
        {
            // The broadcast address comes from the "broadcast" app setting in the executable's
            // config file, and the port comes from netPort.
            ipEndPointAll = new IPEndPoint(IPAddress.Parse(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["broadcast"].Value), int.Parse(netPort.Text));
            // The search keyword is sent as it is, without CR LF.
            sendButton(keyWords.Text, true);
        }

        private void netOpen_Click(object sender, EventArgs e)
        {
            // The address comes from the ipList text, which may be typed in or picked from search
            // results.
            ipEndPointSend = new IPEndPoint(IPAddress.Parse(ipList.Text), int.Parse(netPort.Text));
            logAdd(ipEndPointSend + "\n", this, Color.Black);
        }

        /// <summary>
        /// batchSend.Tag "1" means a batch is running. Clicking during a run only sets it to "0";
        /// the tests expect the batch to stop before its next line.
        /// </summary>
        private void batchSend_Click(object sender, EventArgs e)
        {
            if (batchSend.Tag.ToString() == "1")
            {
                batchSend.Tag = "0";
                return;
            }
            batchSend.Tag = "1";
            batch.send(this);
        }

        private void selectAll_Click(object sender, EventArgs e)
        {
            // Setting Checked fires each row's CheckedChanged handler, so the row tags update as
            // well.
            foreach (Control c in commonOprate.Controls)
            {
                if (c is CheckBox)
                {
                    ((CheckBox)c).Checked = true;
                }
            }
        }

        /// <summary>
        /// Allows at most four custom buttons and ignores empty text; atText.Tag keeps the count.
        /// </summary>
        private void addButton_Click(object sender, EventArgs e)
        {
            int n = custom.Controls.Count + 1;
            if (n > 4 || atText.Text == "")
            {
                return;
            }
            Button customButton = new Button { Name = "custom" + n, Text = atText.Text, Size = new Size(130, 30), BackColor = Color.LightGray };
            // The buttons form a 2×2 grid. Odd n goes in the left column and n above 2 goes in the
            // lower row, so n=3 lands at (5,43) and n=4 at (140,43).
            customButton.Location = new Point(n % 2 == 1 ? 5 : 140, n <= 2 ? 12 : 43);
            customButton.Click += bt_click;
            custom.Controls.Add(customButton);
            atText.Tag = n.ToString();
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            // Removes every custom button; the next add starts again from n=1.
            custom.Controls.Clear();
            atText.Tag = "0";
        }

        private void clear_Click(object sender, EventArgs e)
        {
            log.Clear();
        }

        private void lang_Click(object sender, EventArgs e)
        {
            // The caption names the target language, and after switching it is set to name the
            // other one.
            bool english = lang.Text == "English";
            batch.changeLang(this, english ? "en" : "zh-CN");
            lang.Text = english ? "中文" : "English";
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show(Application.ProductName + " " + Application.ProductVersion);
        }
    }
}

/*
 * Runs batch sending of the text lines in the common-operations group and keeps the rest of the
 * form in step with it. send runs on the UI thread through form.Invoke and walks the sendBox text
 * boxes whose Tag reads 1, sending each line and waiting up to ten seconds for form.sendFlag
 * before moving on. batchSend.Tag is the shared run flag: while it reads 1, changeButton disables
 * the other buttons, and once it reads 0, send stops at the next line. changeLang reloads captions
 * from Form1's resources for a chosen culture.
 */
using System.Windows.Forms;
using System.Drawing;
using System;
using ATSetup;
using System.Globalization;
using System.Resources;
using System.Threading;

namespace wifi232
{
    internal class batch
    {
        /// <summary>
        /// Stores 1 or 0 in the text box's Tag to match the checkbox that raised the event; send
        /// compares Tag.ToString() with "1" to decide whether that box's line goes out.
        /// </summary>
        public static void changeBoxTag(Form1 form, Object sender, TextBox sendbox)
        {
            var checkBox = sender as CheckBox;
            if(checkBox.Checked){
                sendbox.Tag = 1;
            }
            else
            {
                sendbox.Tag = 0;
            }
        }
        /// <summary>
        /// 批量发送
        /// </summary>
        /// <param name="form"></param>
        public static void send(Form1 form)
        {
            int overTimeCount = 0;
            // The batch runs inside Invoke on the UI thread, so the waits below pump messages with
            // Application.DoEvents, which is how other handlers get to run and change
            // batchSend.Tag or form.sendFlag mid-run.
            form.Invoke(new EventHandler(delegate
                {
                    Form1.logAdd("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -\n",
                        form, Color.Blue);
                    do 
                    {
                        foreach (Control c in form.commonOprate.Controls)
                        {
                            // Each line gets one retry: the counter is reset for every control,
                            // and a first timeout raises it to 1 and jumps back to Over to resend.
                            overTimeCount = 0;
                            // Re-applies the enabled state from the run flag before every control,
                            // so a flag of "0" re-enables the other buttons before the stop check
                            // below returns.
                            changeButton(form.batchSend.Tag.ToString(), form);
                        // Over is the stop check and also the re-entry point for a retry; any Tag
                        // other than "0" lets the run continue. lang.Text names the language not
                        // in use, so when it reads 中文 the English caption is shown.
                        Over:
                            if (form.batchSend.Tag.ToString() == "0")
                            {
                                if (form.lang.Text == "中文")
                                {
                                    form.batchSend.Text = "Batch send";
                                }
                                else
                                {
                                    form.batchSend.Text = "批量发送";
                                }
                                return;
                            }
                            else
                            {
                                if (form.lang.Text == "中文")
                                {
                                    form.batchSend.Text = "stop";
                                }
                                else
                                {
                                    form.batchSend.Text = "停止发送";
                                }
                            }
                            // Only sendBox text boxes whose Tag reads "1" and that hold text are
                            // sent, each with CRLF appended.
                            if (c is TextBox && c.Name.Contains("sendBox") && (c.Tag.ToString() == "1" && c.Text != ""))
                            {
                                form.sendButton(c.Text + "\r\n", false);
                                form.sendFlag = false;
                                int tm = Environment.TickCount;

                                while (!form.sendFlag)
                                {
                                    // Example: a first 10000 ms timeout sets overTimeCount to 1
                                    // and resends the same line with a fresh timer; a second one
                                    // clears the run flag, shows the unsent text and breaks out,
                                    // after which the delay still runs and the next stop check
                                    // ends the run.
                                    if ((Environment.TickCount - tm) < 10000)
                                    {
                                        Application.DoEvents();
                                        continue;
                                    }
                                    else
                                    {
                                        if (overTimeCount == 0)
                                        {
                                            overTimeCount++;
                                            goto Over;
                                        }

                                        if (overTimeCount > 0)
                                        {

                                            form.batchSend.Tag = "0";
                                            if (form.lang.Text == "中文")
                                            {
                                                MessageBox.Show("No data received\nsend data:" + c.Text);
                                            }
                                            else
                                            {
                                                MessageBox.Show("未收到数据\n发送的数据为:" + c.Text);
                                            }
                                            break;
                                        }
                                    }
                                }
                                tm = Environment.TickCount;
                                // This is the pause between lines, in milliseconds. A delayTime
                                // that is not a whole number gives no pause.
                                Int32.TryParse(form.delayTime.Text, out int delay);
                                while (Math.Abs(Environment.TickCount - tm) < delay)
                                {
                                    Application.DoEvents();
                                }
                            }                           
                        }
                        // loopSend is read after every pass, so unchecking it ends the run once
                        // the current pass is finished.
                        Application.DoEvents();
                    } while (form.loopSend.Checked);

                    if (form.lang.Text == "中文")
                    {
                        form.batchSend.Text = "Batch send";
                    }
                    else
                    {
                        form.batchSend.Text = "批量发送";
                    }
                    // Stores int 0 where the stop path stores "0"; both give "0" through ToString,
                    // which is all the comparisons use.
                    form.batchSend.Tag = 0;
                    changeButton(form.batchSend.Tag.ToString(), form);
                }));
        }

        /// <summary>
        /// Switches the thread's UI culture and reads Form1's resources for it. Labels in groupBox2
        /// are looked up by their own control names, every button in commonOprate gets the shared
        /// "send" string, and the rest use fixed keys; GetString returns null for a missing key.
        /// </summary>
        public static void changeLang(Form1 form, string lang)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
            ResourceManager rs = new ResourceManager(typeof(Form1));
            foreach(Control c in form.groupBox2.Controls){
                if (c is Label)
                {
                    c.Text = rs.GetString(c.Name);
                }
            }
            foreach (Control c in form.commonOprate.Controls)
            {
                if (c is Button)
                {
                    c.Text = rs.GetString("send");
                }
            }
            form.batchSend.Text = rs.GetString("batchSend");
            form.loopSend.Text = rs.GetString("loopSend");
            form.conType.TabPages[0].Text = rs.GetString("com");
            form.conType.TabPages[1].Text = rs.GetString("net");
            form.commonOprate.Text = rs.GetString("commonOprate");
            form.openClose.Text = rs.GetString("openClose");
            form.clearButton.Text = rs.GetString("clearButton");
            form.addButton.Text = rs.GetString("addButton");
            form.clear.Text = rs.GetString("clear");
            form.commonButton.Text = rs.GetString("commonButton");
            form.selectAll.Text = rs.GetString("selectAll");
            form.aboutToolStripMenuItem.Text = rs.GetString("aboutToolStripMenuItem");
            form.portLabel.Text = rs.GetString("portLabel");
            form.keywordLabel.Text = rs.GetString("keywordLabel");
            form.search.Text = rs.GetString("search");
            form.netOpen.Text = rs.GetString("netOpen");
            form.label1.Text = rs.GetString("interval");
            form.groupBox1.Text = rs.GetString("data");
            form.logs.Text = rs.GetString("logs");
        }

        /// <summary>
        /// "1" disables the buttons and any other value enables them. Only direct children of the
        /// form, custom and commonOprate are visited, and batchSend is skipped so it stays
        /// clickable as the stop button.
        /// </summary>
        internal static void changeButton(string v, Form1 form)
        {
            var enabled = v != "1";
            foreach (Control c in form.Controls)
            {
                if (c is Button)
                {
                    if (c.Name == "batchSend")
                    { 
                        continue;
                    }
                    c.Enabled = enabled;
                }
            }
            foreach (Control c in form.custom.Controls)
            {
                if (c is Button)
                {
                    c.Enabled = enabled;
                }
            }
            foreach (Control c in form.commonOprate.Controls)
            {
                if (c is Button)
                {
                    c.Enabled = enabled;
                }
            }
        }
    }
}

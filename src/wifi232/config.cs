/*
 * Saves the form's connection settings, send lines, checkbox states, language and custom buttons
 * into the executable's appSettings and reads them back. saveConfig overwrites existing keys and
 * saves the file once at the end; setConfig fills the same controls and rebuilds up to four custom
 * buttons from customNum. Keys for send boxes, checkboxes and custom controls are the controls'
 * Name values, so the file must hold a key for each such control.
 */
using ATSetup;
using System;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace wifi232
{
    internal class config
    {
        /// <summary>
        /// 保存配置文件
        /// </summary>
        /// <param name="form"></param>
        public static void saveConfig(Form1 form)
        {
            // The Settings indexer gives null for an absent key, so each key written here must
            // already exist in the file; no keys are added.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["netKey"].Value = form.keyWords.Text;
            config.AppSettings.Settings["netPort"].Value = form.netPort.Text;
            config.AppSettings.Settings["band"].Value = form.band.Text;
            config.AppSettings.Settings["parity"].Value = form.parity.Text;
            config.AppSettings.Settings["stopBit"].Value = form.stopBit.Text;
            config.AppSettings.Settings["dataBits"].Value = form.dataBits.Text;
            config.AppSettings.Settings["delayTime"].Value = form.delayTime.Text;
            config.AppSettings.Settings["bandSet"].Value = form.bandSet.Text;
            // Written through bool.ToString as True or False, which setConfig reads back with
            // bool.Parse.
            config.AppSettings.Settings["loopSend"].Value = form.loopSend.Checked.ToString();
            config.AppSettings.Settings["port"].Value = form.port.Text;
            
            foreach(Control c in form.commonOprate.Controls){
                if(c is TextBox && c.Name.Contains("sendBox")){
                    config.AppSettings.Settings[c.Name].Value = c.Text;
                }
            }

            foreach (Control c in form.commonOprate.Controls)
            {
                if (c is CheckBox)
                {
                    var ch = c as CheckBox;
                    // Stored as lowercase true or false; setConfig checks by exact comparison with
                    // "true".
                    config.AppSettings.Settings[ch.Name].Value = ch.Checked?"true":"false";
                }
            }  

            // lang.Text names the language not in use, so the value saved is the one currently
            // shown; setConfig inverts it again on load.
            if (form.lang.Text == "中文")
            {
                config.AppSettings.Settings["lang"].Value = "English";
            }
            else
            {
                config.AppSettings.Settings["lang"].Value = "中文";
            }

            // Every control in custom is saved by Name, including the buttons that setConfig adds.
            foreach (Control c in form.custom.Controls)
            {
                config.AppSettings.Settings[c.Name].Value = c.Text;
            }
            // atText.Tag holds the number of custom entries, which setConfig uses as its loop
            // bound.
            config.AppSettings.Settings["customNum"].Value = form.atText.Tag.ToString();
            config.Save();
        }

        /// <summary>
        /// 设置配置文件
        /// </summary>
        /// <param name="form"></param>
        public static void setConfig(Form1 form)
        {
            ConfigurationManager.RefreshSection("appSettings");
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            form.keyWords.Text = config.AppSettings.Settings["netKey"].Value;
            form.netPort.Text = config.AppSettings.Settings["netPort"].Value;
            form.band.Text = config.AppSettings.Settings["band"].Value;
            form.parity.Text = config.AppSettings.Settings["parity"].Value;
            form.stopBit.Text = config.AppSettings.Settings["stopBit"].Value;
            form.dataBits.Text = config.AppSettings.Settings["dataBits"].Value;
            form.delayTime.Text = config.AppSettings.Settings["delayTime"].Value;
            form.bandSet.Text = config.AppSettings.Settings["bandSet"].Value;
            // bool.Parse throws on anything but True or False in any letter case, so a hand-edited
            // loopSend value stops loading here.
            form.loopSend.Checked = bool.Parse(config.AppSettings.Settings["loopSend"].Value);
            form.port.Tag = config.AppSettings.Settings["port"].Value;

            //加载设置保存的发送框数据
            foreach (Control c in form.commonOprate.Controls)
            {
                if (c is TextBox && c.Name.Contains("sendBox"))
                {
                    c.Text = config.AppSettings.Settings[c.Name].Value;
                
                }
            }

            foreach (Control c in form.commonOprate.Controls)
            {
                if (c is CheckBox)
                {
                    var ch = c as CheckBox;
                    ch.Checked = config.AppSettings.Settings[ch.Name].Value == "true";                    
                }
            }
           
            if (config.AppSettings.Settings["lang"].Value == "中文")
            {
                form.lang.Text = "English";
            }
            else
            {
                form.lang.Text = "中文";
            }

            // customNum is parsed again on every pass and must be a whole number. Only the first
            // four entries get buttons, two per row at x 5 or 140 and y 12 or 43, each 130 by 30.
            // Example: customNum 3 places custom1 at (5,12), custom2 at (140,12) and custom3 at
            // (5,43).
            for (var i = 1; i <= Int32.Parse(config.AppSettings.Settings["customNum"].Value); i++)
            {
                int x = 0, y = 0;
                if (i <= 4)
                {
                    switch (i)
                    {
                        case 1:
                            x = 5;
                            y = 12;
                            break;
                        case 2:
                            x = 140;
                            y = 12;
                            break;
                        case 3:
                            x = 5;
                            y = 43;
                            break;
                        case 4:
                            x = 140;
                            y = 43;
                            break;
                    }

                    Button customButton = new Button();
                    customButton.Size = new System.Drawing.Size(130, 30);
                    customButton.Location = new System.Drawing.Point(x, y);
                    customButton.Text = config.AppSettings.Settings["custom" + i].Value;
                    customButton.Name = "custom" + i.ToString();
                    customButton.BackColor = System.Drawing.Color.LightGray;
                    form.custom.Controls.Add(customButton);

                    customButton.Click += form.bt_click;

                }
                // Set on every pass, including those past four, so atText.Tag ends equal to
                // customNum; with customNum 0 the loop does not run and the Tag keeps its previous
                // value.
                form.atText.Tag = i.ToString();
            }
        }
    }
}

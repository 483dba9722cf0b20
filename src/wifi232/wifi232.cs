/*
 * Sends one text message over UDP from each IPv4-capable network interface. udpSend first calls
 * getNetwork, which walks every interface, takes its last IPv4 address, binds a new UdpClient to
 * that address on port 8001, and stores it in the form's udpClientSend array by interface
 * position. udpSend then sends the message's UTF-8 bytes through each stored client, to either the
 * form's single target endpoint or its broadcast endpoint. It closes each client once its send is
 * done.
 */
using System;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Text;
using ATSetup;

namespace wifi232
{
    class network
    {
        /// <summary>
        /// Kept across loop iterations and calls, so an interface with no IPv4 address reuses the
        /// address found for an earlier interface.
        /// </summary>
        private static IPAddress ipAddress;
        public static void getNetwork(Form1 form)
        {
            int index = 0;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = ip.Address;
                    }
                }
                // For sending
                try
                {
                    //create network interface
                    IPEndPoint ipEndPointNetwork = new IPEndPoint(ipAddress, 8001);
                    // Slots follow interface order, so the array needs one per interface. If no address is
                    // known yet or binding to port 8001 fails, the slot keeps its old client.
                    form.udpClientSend[index] = new UdpClient(ipEndPointNetwork);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.StackTrace);
                }
                index++;
            }
        }
    }

    class udp
    {
        public static void udpSend(Form1 form, string data_string, string broadcast)
        {
            Byte[] byteData = Encoding.UTF8.GetBytes(data_string);
            network.getNetwork(form);
            
            foreach (UdpClient udpClientSend in form.udpClientSend)
            { 
                try
                { 
                    // Only the exact string "broadcast" picks ipEndPointAll. Any other value, null
                    // included, sends to ipEndPointSend.
                    if (broadcast != "broadcast")
                    {
                        if (udpClientSend != null)
                        {
                            udpClientSend.Send(byteData, byteData.Length, form.ipEndPointSend);
                        }
                    }
                    else
                    {
                        udpClientSend.Send(byteData, byteData.Length, form.ipEndPointAll);
                    }
                        
                }
                catch (Exception e)
                {
                    Trace.WriteLine("udpSend" + e.Message);
                }
                finally
                {
                    // Closing here releases the port 8001 binding, so the next getNetwork call can
                    // bind again.
                    if (udpClientSend != null)
                    {
                        udpClientSend.Close();
                    }
                }

            }
        }
    }
}

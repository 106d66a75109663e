/*
 * Finds updater servers on the local network. BroadcastMessage sends a serialized
 * UpdaterAckMessage from each IPv4 address of this machine, or from one given address, to that
 * address's broadcast address on the listener port. It collects replies for up to three seconds
 * per address and returns one response per responding address and port. SendUdpMessage sends one
 * message to a known endpoint, optionally from a fixed local endpoint.
 */
using Calnenia.Updater.Libs.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Calnenia.Updater.Libs.Classes
{
    public class UdpBroadcast
    {
        public static List<UpdaterServerAckResponse> BroadcastMessage(string ipAddress, UpdaterAckMessage message)
        {
            List<UpdaterServerAckResponse> result = new List<UpdaterServerAckResponse>();
            List<IPAddress> hostAddresses = new List<IPAddress>();

            // A non-empty ipAddress must parse, or IPAddress.Parse throws before anything is sent;
            // an empty or null value means every address of the local host.
            if (!string.IsNullOrEmpty(ipAddress))
                hostAddresses.Add(IPAddress.Parse(ipAddress));
            else
            {
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                hostAddresses.AddRange(host.AddressList);
            }

            foreach (IPAddress hostAddress in hostAddresses)
            {
                // Only IPv4 addresses are used, because UDP broadcast exists only in IPv4.
                if (hostAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    try
                    {
                        // Port 0 lets the system pick a free local port on that interface, and
                        // replies come back to that port.
                        using (UdpClient client = new UdpClient(new IPEndPoint(hostAddress, 0)))
                        {
                            client.EnableBroadcast = true;
                            client.Client.SendTimeout = 2000;
                            client.Client.ReceiveTimeout = 3000;

                            byte[] buffer = Helper.Serialize(message);
                            // The target port is always UDPListener.LISTEN_PORT, so listeners
                            // started on another port are not reached.
                            IPEndPoint broadcastEndPoint = new IPEndPoint(Helper.GetDefaultClientBroadcastAddress(hostAddress), UDPListener.LISTEN_PORT);

                            client.Send(buffer, buffer.Length, broadcastEndPoint);
                            DateTime startTime = DateTime.Now;

                            // Each address gets at most three seconds of listening, and a receive
                            // that times out after its three-second ReceiveTimeout ends the loop
                            // early without an error.
                            while (DateTime.Now - startTime < TimeSpan.FromSeconds(3.0))
                            {
                                IPEndPoint responderEndPoint = null;
                                byte[] data;
                                try
                                {
                                    data = client.Receive(ref responderEndPoint);
                                }
                                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                                {
                                    break; // no more answers
                                }
                                object response = Helper.Deserialize(data);

                                result.Add(new UpdaterServerAckResponse(responderEndPoint)
                                {
                                    MachineName = (response as UpdaterAckMessage).MachineName,
                                    ServicePort = (response as UpdaterAckMessage).ServicePort
                                });
                            }

                            client.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unable to connect");
                        System.Console.WriteLine("Unable to connect.");
                    }
                }
            }

            // Replies from the same address and port, such as one server reached through two local
            // interfaces, are kept once, with the first reply winning.
            return result.GroupBy(x => new { x.IPAddress, x.Port }).Select(x => x.First()).ToList();
        }

        /// <summary>
        /// Errors are printed and logged, never thrown, and nothing is sent when message is null.
        /// </summary>
        public static void SendUdpMessage(IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, UpdaterAckMessage message)
        {
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    if (localEndPoint != null)
                        socket.Bind(localEndPoint);

                    byte[] data = Helper.Serialize(message);

                    if (message != null)
                    {
                        socket.SendTo(data, remoteEndPoint);
                        Console.WriteLine("Message sent to the broadcast address");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Error(ex);
            }
        }
    }
}

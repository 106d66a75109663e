/*
 * Listens on a UDP port on a background thread and passes every datagram that deserializes to an
 * UpdaterAckMessage to a callback. The callback also receives the socket and the sender's
 * endpoint, so it can reply. Other payloads are ignored, and an error inside one receive is logged
 * without ending the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Calnenia.Updater.Libs.Configuration;

namespace Calnenia.Updater.Libs.Classes
{
    public class UDPListener
    {
        #region Member Variables

        /// <summary>
        /// Port used when StartListen gets null; BroadcastMessage always sends to this port.
        /// </summary>
        internal const int LISTEN_PORT = 11000;
        private UdpClient _Listener;
        private Thread _Worker;

        #endregion

        #region Interface

        public void StartListen(int? port, Action<UdpClient, IPEndPoint, UpdaterAckMessage> onReceiveCallback)
        {
            // The socket is bound on the caller's thread, so a port that is already in use throws
            // from StartListen itself rather than from the worker.
            this._Listener = new UdpClient(port ?? LISTEN_PORT);

            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, port ?? LISTEN_PORT);

            this._Worker = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Console.WriteLine("Waiting for broadcast");

                        try
                        {
                            // Receive blocks until a datagram arrives and overwrites
                            // remoteEndPoint with the sender's address, which is what the callback
                            // gets.
                            object deserializedObject = Helper.Deserialize(this._Listener.Receive(ref remoteEndPoint));

                            if (deserializedObject is UpdaterAckMessage)
                            {
                                onReceiveCallback(this._Listener, remoteEndPoint, (deserializedObject as UpdaterAckMessage));
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                            Logger.Error(ex);
                        }
                    }
                }
                catch (SocketException ex)
                {
                    Logger.Error(ex);
                    Console.WriteLine(ex);
                }
                finally
                {
                    // The socket is closed once the loop is left, either through a SocketException
                    // escaping the loop or through the thread being stopped.
                    this._Listener.Close();
                }
            });

            this._Worker.Start();
        }

        /// <summary>
        /// StartListen must have run first, because both fields are null until then.
        /// </summary>
        public void StopListen()
        {
            this._Listener.Close();
            this._Worker.Abort();
        }

        #endregion
    }
}

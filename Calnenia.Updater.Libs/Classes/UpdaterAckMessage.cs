/*
 * Message and response types exchanged during UDP discovery: the message carries the sender's
 * machine name and service port, and the response pairs those values with the endpoint the reply
 * came from.
 */
using System;

namespace Calnenia.Updater.Libs.Classes
{
    [Serializable]
    public class UpdaterAckMessage
    {
        public string MachineName { get; private set; }
        public bool IsServer { get; internal set; }
        public int ServicePort { get; internal set; }

        public UpdaterAckMessage()
        {
            // Set when the object is constructed, from the local machine; the private setter means
            // no other code can change it afterwards.
            this.MachineName = Environment.MachineName;
        }
    }

    [Serializable]
    public class UpdaterServerAckResponse
    {
        #region Member variables

        private System.Net.IPEndPoint _EndPoint;

        #endregion

        #region Constructors

        public UpdaterServerAckResponse(System.Net.IPEndPoint endPoint)
        {
            this._EndPoint = endPoint;
        }

        #endregion

        #region Interface

        public string MachineName { get; set; }
        public int ServicePort { get; set; }
        /// <summary>
        /// Both values are read from the endpoint given to the constructor, and BroadcastMessage
        /// groups on them to drop duplicate replies.
        /// </summary>
        public System.Net.IPAddress IPAddress { get { return this._EndPoint.Address; } }
        public int? Port { get { return this._EndPoint.Port; } }

        #endregion
    }
}

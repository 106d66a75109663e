/*
 * Serializable record of one machine registered with the hub. Identity fields are set once in the
 * constructor; the server flag, work areas and group names can be changed later.
 */
namespace Calnenia.Updater.Libs.Server {
    using Calnenia.Updater.Libs.Configuration;
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class HubRegistration {

        public String SubnetKey { get; private set; }
        public String ConnectionID { get; private set; }
        public String MachineName { get; private set; }
        public String ClientUpdaterVersion { get; private set; }
        public String IPAddress { get; private set; }
        public DateTime RegisterDateTime { get; private set; }

        public Boolean Server { get; set; }
        public WorkAreasCollection ClientWorkAreas { get; set; }
        public List<String> Groups { get; set; }

        public HubRegistration(String subnetKey, String connectionID, String machineName, String ipAddress, String updaterVersion) {
            this.SubnetKey = subnetKey;
            this.ConnectionID = connectionID;
            this.MachineName = machineName;
            this.IPAddress = ipAddress;
            this.ClientUpdaterVersion = updaterVersion;
            // Stamped in UTC when the object is built, so it records the time of registration, not
            // the time it is read.
            this.RegisterDateTime = DateTime.UtcNow;
            // Starts as an empty list, so callers can add groups without creating one first.
            this.Groups = new List<String>();
        }
    }
}

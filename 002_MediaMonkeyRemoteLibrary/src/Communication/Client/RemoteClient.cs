using System;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Settings;
using Newtonsoft.Json;
using NLog;

namespace MediaMonkey_Remote_Library.Communication.Client
{
    /// <summary>
    /// A connected phone as reported by itself, plus the permissions and activity times the server
    /// tracks.
    /// </summary>
    public class RemoteClient
    {
        /// <summary>
        ///     Unique Id for client. only UUIDs.
        /// </summary>
        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        
        /// <summary>
        ///    current android version as per Build.VERSION.RELEASE
        /// </summary>
        public string AndroidVersion { get; set; }
        public int Sdk { get; set; }
        public string Version { get; set; }
        
        /// <summary>
        /// Incremented for every incoming request by the handler, and also overwritten by Update
        /// with the value the phone reports.
        /// </summary>
        public int RequestCount { get; set; }
        
        /// <summary>
        ///     Simple version, some kind of depracated value.
        /// </summary>
        public int SimpleVersion { get; set; }

        
        public int CommunicationVersion { get; set; }
        
        public RemoteClientPermissions Permissions { get; set; }
        
        /// <summary>
        ///     Current status of the client.
        /// </summary>
        public RemoteClientStatus Status
        {
            // Checks run in order: silence over 60 seconds means Offline before anything else, so
            // an old or blocked client that has gone quiet still shows Offline.
            get
            {
                if (DateTime.Now.Subtract(LastCommunication).TotalSeconds > 60) return RemoteClientStatus.Offline;
                
                // A communication version below 100 is reported as an issue, even when read
                // permission is denied.
                if (CommunicationVersion < 100) return RemoteClientStatus.OnlineIssue;
                // Permissions must be non-null here; the handler assigns them to every client it
                // adds.
                if (!Permissions.Read) return RemoteClientStatus.Blocked;

                return RemoteClientStatus.Online;
            }
        }
        
        /// <summary>
        ///     Last time the client was updated by the server.
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        ///     Last time the client asked for anything.
        /// </summary>
        public DateTime LastCommunication { get; set; }


        public RemoteClient()
        {

        }

        /// <summary>
        /// Permissions and activity times are left untouched, so a client's granted rights survive
        /// a refresh of its info.
        /// </summary>
        public void Update(RemoteClient client)
        {
            Uuid = client.Uuid;
            Name = client.Name;
            Model = client.Model;
            AndroidVersion = client.AndroidVersion;
            Sdk = client.Sdk;
            Version = client.Version;
            RequestCount = client.RequestCount;
            SimpleVersion = client.SimpleVersion;
            CommunicationVersion = client.CommunicationVersion;
            
            LastUpdated = DateTime.Now;
        }

    }
}

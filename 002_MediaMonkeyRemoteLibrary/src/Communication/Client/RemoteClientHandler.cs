/*
 * Keeps the known remote clients, keyed by Uuid, and persists them to clients.json with Json.NET
 * through Load and Save. IncomingRequest runs for each request: it may send a ClientInfo server
 * command, at most once per five minutes per uuid, and the reply is passed to SetData, which adds
 * or updates the client and raises ClientsModified. Requests without a known uuid resolve to
 * DefaultClient, whose permissions also seed every newly added client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace MediaMonkey_Remote_Library.Communication.Client
{
    public class RemoteClientHandler
    {
        public List<RemoteClient> Clients { get; set; }

        /// <summary>
        /// Not persisted; while unset, or after being set to null, the getter returns
        /// DefaultClient.Permissions itself, so edits through it change the default client too.
        /// </summary>
        [JsonIgnore]
        public RemoteClientPermissions DefaultPermissions
        {
            get
            {
                if (_defaultPermissions == null)
                    _defaultPermissions = DefaultClient.Permissions;
                return _defaultPermissions;
            }
            set => _defaultPermissions = value;
        }

        public event Action<RemoteClientHandler> ClientsModified;

        protected virtual void OnClientsModified()
        {
            ClientsModified?.Invoke(this);
        }

        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Time of the last ClientInfo request per uuid, kept in memory only; it drives the
        /// five-minute throttle in IncomingRequest.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastClientInfoRequest = new Dictionary<string, DateTime>();

        public readonly RemoteClient DefaultClient;

        private RemoteClientPermissions _defaultPermissions;
        
        public RemoteClientHandler()
        {
            Clients = new List<RemoteClient>();

            DefaultClient = new RemoteClient()
            {
                Name = "Default",
                Permissions = new RemoteClientPermissions()
                {
                    Group = "Default",
                    GroupDescription = "Default settings. Most permissions granted, but users can not shut down the computer or make changes to the library (other than rating tracks).",
                    Read = true,
                    MediaControls = true,
                    AddToEndOfPlaylist = true,
                    ModifyPlaylist = true,
                    ComputerLimited = true,
                    EditRating = true,
                    ModifyEqualizer = true,
                    SetSleepTimer = false,
                    EditVolumes = true,
                }
            };
        }

        /// <summary>
        /// True only for a known client whose data was updated today; IncomingRequest treats false,
        /// meaning an unknown client or data from an earlier day, as the cue to request fresh info.
        /// </summary>
        public bool NeedsUpdate(string uuid)
        {
            if (HasData(uuid))
            {
                return GetData(uuid).LastUpdated.Date == DateTime.Today;
            }

            return false;
        }

        /// <summary>
        ///     Check if the manager has client with id.
        /// </summary>
        /// <param name="uuid">Id of client.</param>
        /// <returns>True if the manager has client with id.</returns>
        public bool HasData(string uuid)
        {
            // Linear scan over Clients.
            return Clients.Any(p => p.Uuid == uuid);
        }
        
        /// <summary>
        ///     Get client information. <see cref="HasData"/>
        /// </summary>
        /// <param name="uuid">Client id.</param>
        /// <returns>Remote client object.</returns>
        public RemoteClient GetData(string uuid)
        {
            // Single throws when no client or more than one client has this uuid, so callers check
            // HasData first.
            return Clients.Single(p => p.Uuid == uuid);
        }
        
        /// <summary>
        ///     Update data for a specific client id.
        /// </summary>
        /// <param name="uuid">Client id.</param>
        /// <param name="json">Client information. Make sure this contains: Device Name, Version (manufacturer).</param>
        public void SetData(string uuid, JObject json)
        {
            logger.Info("Got client information: " + json);

            RemoteClient client = json.ToObject<RemoteClient>();
            // Assumes a non-empty Model and capitalizes its first letter, e.g. "pixel 4" becomes
            // "Pixel 4".
            if (char.IsLower(client.Model[0]))
            {
                client.Model = client.Model[0].ToString().ToUpper() + client.Model.Substring(1);
            }
            client.LastUpdated = DateTime.Now;
            
            // The lookup uses the uuid argument, while a newly added client keeps the Uuid from
            // the JSON, so the two are expected to match.
            if (HasData(uuid))
            {
                // Update copies the reported fields but leaves Permissions and LastCommunication
                // on the stored client untouched.
                GetData(uuid).Update(client);
            } else
            {
                // A separate permissions object, so later edits to this client do not touch the
                // defaults.
                client.Permissions = new RemoteClientPermissions();
                DefaultPermissions.DuplicateTo(client.Permissions);
                Clients.Add(client);
            }

            OnClientsModified();
        }
        
        /// <summary>
        ///     Update values that changes for each request. Such as request count,
        ///     last communication time, and make sure the required data for this 
        ///     client exists.
        /// </summary>
        /// <param name="req"></param>
        /// <param name="resp"></param>
        /// <returns>Remote client.</returns>
        public RemoteClient IncomingRequest(NetworkRequest req, JsonNetworkResponse resp)
        {
            // Update client information if out of date, or not present.
            if (req.HasUuid && req.Command != Commands.AnswerServerCommand)
                if (!MMRS.Instance.Clients.NeedsUpdate(req.Uuid))
                {
                    // Throttle example: after a request at 10:00, one at 10:03 is skipped and one
                    // at 10:06 sends again.
                    if (_lastClientInfoRequest.ContainsKey(req.Uuid) &&
                        DateTime.Now.Subtract(_lastClientInfoRequest[req.Uuid]).TotalMinutes < 5)
                    {
                        logger.Info("Did not request client information (too soon).");
                    }
                    else
                    {
                        logger.Info("Requested client information.");
                        MMRS.Instance.SendServerCommand(ServerCommand.ClientInfo, request => { MMRS.Instance.Clients.SetData(request.Uuid, request.Json); });

                        // Overwrites the stored time whether or not the uuid was already present.
                        if (_lastClientInfoRequest.ContainsKey(req.Uuid))
                            _lastClientInfoRequest.Remove(req.Uuid);
                        _lastClientInfoRequest.Add(req.Uuid, DateTime.Now);
                    }
                }
            
            RemoteClient client;
            if (req.HasUuid && HasData(req.Uuid))
            {
                client = GetData(req.Uuid);
            }
            else
            {
                // Requests without a uuid, or from an unknown one, all share DefaultClient, so its
                // counters add up across those requests.
                client = DefaultClient;
            }
            
            client.LastCommunication = DateTime.Now;
            // Counted locally; the next SetData for a known client replaces it with the count the
            // client reports.
            client.RequestCount++;

            return client;
        }

        public static RemoteClientHandler Load()
        {
            try
            {
                // Any failure, such as a missing file or bad JSON, is logged and yields an empty
                // handler.
                return JsonConvert.DeserializeObject<RemoteClientHandler>(File.ReadAllText(Paths.DataFile("clients.json"), Encoding.Default));
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to load clients.");
                return new RemoteClientHandler();
            }
        }
        public void Save()
        {
            // Uses the same path and Encoding.Default as Load; exceptions are not caught here.
            File.WriteAllText(Paths.DataFile("clients.json"), JsonConvert.SerializeObject(this, Formatting.Indented), Encoding.Default);
        }
    }
}

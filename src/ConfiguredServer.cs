/*
 * Holds one server's connection settings, its cameras and a map from tag identifiers to row format
 * ids, and is persisted through data contract serialization. Connection and event source values
 * change together through UpdateServerConfiguration, which compares each value under a lock on the
 * instance and raises ServerConfigurationChanged with flags saying which group changed. The
 * password stays plain in memory and passes through the encryption helper only by way of the
 * serialized Password property. The tag map is guarded by a lock on the dictionary itself, apart
 * from the instance lock.
 */
using System;
using System.Runtime.Serialization;

namespace FaceRecognitionService
{
    [DataContract]
    public class ConfiguredServer : IServerConfiguration
    {
        /// <summary>
        /// Raised only from UpdateServerConfiguration, and its handlers run while that method still
        /// holds the instance lock.
        /// </summary>
        public event ServerConfigurationChangedHandler ServerConfigurationChanged;

        // Identifiers of predefined recognition events
        public const string KnownRecognitionEventIdentifer = "KnownRecognition";
        public const string UnknownRecognitionEventIdentifer = "UnknownRecognition";


        // Ctor
        public ConfiguredServer()
        {
            // The encryption helper must exist before any Password setter runs, so every
            // constructor chains to this one, and deserialization, which runs no constructor,
            // creates it in OnDeserializing.
            _rijandelEncryption = new RijandelEncryption(256);
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            _rijandelEncryption = new RijandelEncryption(256);
        }

        // Ctor
        public ConfiguredServer(string server, ushort? port, string user, string password, string externalEventSourceGuid = "", string externalEventSourceTitle = "", bool useCustomExternalEventSourceGuid = false)
            : this()
        {
            // This runs after this(), so the helper exists. Fields start null or false, so any
            // non-null argument counts as a change, but no handler can be attached yet, so no
            // event fires.
            UpdateServerConfiguration(server,port,user,password,externalEventSourceGuid,externalEventSourceTitle,useCustomExternalEventSourceGuid);
        }

        // API for the server; need to minimize the time between lock/release of this, so custom logic is here instead of C# properties
        // Raises the event if non-NULL when any of the parameters changed (then releases lock on our instance)
        public void UpdateServerConfiguration(string server, ushort? port, string user, string password, string externalEventSourceGuid = "", string externalEventSourceTitle = "", bool useCustomExternalEventSourceGuid = false)
        {
            // serverChanged covers server, port, user and password. The other flag covers the
            // event source guid, title and custom-guid switch, so handlers can react to each group
            // on its own.
            bool serverChanged = false;
            bool externalEventSourceIdentifierChanged = false;

            lock (this)
            {
                if (_server != server)
                {
                    _server = server;
                    serverChanged = true;
                }
                 
                // For ushort? two nulls compare equal, and null against any value counts as a
                // change.
                if (_port != port)
                {
                    _port = port;
                    serverChanged = true;
                }

                if (_user != user)
                {
                    _user = user;
                    serverChanged = true;
                }

                // The comparison is against the plain password, so callers pass plain text here,
                // not the encrypted form that Password returns.
                if (_password != password)
                {
                    _password = password;
                    serverChanged = true;
                }


                if (_externalEventSourceGuid != externalEventSourceGuid)
                {
                    _externalEventSourceGuid = externalEventSourceGuid;
                    externalEventSourceIdentifierChanged = true;
                }


                if (_externalEventSourceTitle != externalEventSourceTitle)
                {
                    _externalEventSourceTitle = externalEventSourceTitle;
                    externalEventSourceIdentifierChanged = true;
                }

                if (_useCustomExternalEventSourceGuid != useCustomExternalEventSourceGuid)
                {
                    _useCustomExternalEventSourceGuid = useCustomExternalEventSourceGuid;
                    externalEventSourceIdentifierChanged = true;
                }

                // Calling again with the same seven arguments changes nothing and raises no event.
                if (serverChanged || externalEventSourceIdentifierChanged)
                {
                    // The delegate is copied to a local so that a handler removed on another
                    // thread between the check and the call cannot leave a null to invoke.
                    ServerConfigurationChangedHandler serverConfigurationChangedHandler = ServerConfigurationChanged;
                    if (serverConfigurationChangedHandler != null)                    
                        serverConfigurationChangedHandler(this, serverChanged, externalEventSourceIdentifierChanged);                                            
                }
            }
        }

        /// <summary>
        /// Matches on server and port only, so entries that differ only in user or password count
        /// as equal. The other instance's fields are read without taking its lock.
        /// </summary>
        public bool IsEqual(ConfiguredServer configuredServer)
        {
            return configuredServer._server == _server && configuredServer._port == _port;
        }

        /// <summary>
        /// Until this runs, or deserialization assigns Guid, _guid holds the default System.Guid
        /// value.
        /// </summary>
        public void GenerateGuid()
        {
            _guid = System.Guid.NewGuid();
        }

        /// <summary>
        /// A camera whose Guid is already present is rejected with false and not added. No lock is
        /// taken here.
        /// </summary>
        public bool AddCamera(ConfiguredCamera configuredCamera)
        {
            if (_configuredCameras.Find(
                camera =>
                {
                    return (camera.Guid == configuredCamera.Guid);
                }) != null)
                return false;

            _configuredCameras.Add(configuredCamera);
            return true;
        }

        /// <summary>
        /// Returns false when no camera has that Guid; otherwise it removes the match that was
        /// found.
        /// </summary>
        public bool RemoveCamera(string cameraGuid)
        {
            ConfiguredCamera foundConfiguredCamera = _configuredCameras.Find(
                camera =>
                {
                    return (camera.Guid == cameraGuid);
                });
            if (foundConfiguredCamera == null)
                return false;
                
            _configuredCameras.Remove(foundConfiguredCamera);
            return true;
        }

        /// <summary>
        /// Uses the same Guid match as RemoveCamera, whose null check treats a null result as not
        /// found.
        /// </summary>
        public ConfiguredCamera FindCamera(string cameraGuid)
        {            
            return _configuredCameras.Find(
                camera =>
                {
                    return (camera.Guid == cameraGuid);
                });                        
        }


        // DM tags and row formats handling
        public void OnTagRowFormatAdded(Tag tag, uint rowFormatId)
        {
            lock(_tagRowFormats)                            
            {
                // A tag registered again replaces its row format; the removal of the older one
                // then leaves the newer in place.
                _tagRowFormats[tag.Guid] = rowFormatId;
            }
        }        

        public void OnTagRowFormatRemoved(Tag tag, uint rowFormatId)
        {
            lock (_tagRowFormats)
            { 
                uint eventTagRowFormatId;      
                // For example, tag T is added with 5 and then with 7. Removing it with 5 finds 7
                // and leaves it, while removing it with 7 deletes the entry.
                if (_tagRowFormats.TryGetValue(tag.Guid, out eventTagRowFormatId))
                {
                    if (rowFormatId == eventTagRowFormatId)
                    {
                        // Remove only if we get same row format Id, otherwise we have re-registered already and something new is in the _tagRowFormats
                        _tagRowFormats.Remove(tag.Guid);
                    }
                }                
            }
        }

        /// <summary>
        /// Returns false when no row format is registered for the tag.
        /// </summary>
        public bool FindRowFormatIdByTagGuid(string tagGuid, out uint rowFormatId)
        {
            lock (_tagRowFormats)
            {                
                return _tagRowFormats.TryGetValue(tagGuid, out rowFormatId);                
            }                        
        }

        public void ClearRowFormats()
        {
            lock (_tagRowFormats)
            {
                _tagRowFormats.Clear();
            }
        }

        /// <summary>
        /// The setter replaces the dictionary object, and that object is also what the map methods
        /// lock on.
        /// </summary>
        [DataMember]
        public SerializableDictionary<string, uint> TagRowFormats
        {
            get { return _tagRowFormats; }
            set { _tagRowFormats = value; }
        }


        // Most simple stuff, but 'if' shows that Port should not be serialized if _port has no value, and Password should be stored encrypted
        [DataMember]
        public string Server { get { return _server; } set { _server = value; } }
        /// <summary>
        /// XmlSerializer honors the ShouldSerialize pattern. Under the DataContract attributes, it
        /// is EmitDefaultValue = false that omits a null Port.
        /// </summary>
        public bool ShouldSerializePort()
        {
            return _port.HasValue;
        }
        [DataMember(EmitDefaultValue = false) ]
        public ushort? Port { get { return _port; } set { _port = value; } }
        [DataMember]
        public string User { get { return _user; } set { _user = value; } }
        public bool ShouldSerializePassword()
        {
            return _password != null && _password.Length != 0;
        }
        /// <summary>
        /// Each read encrypts _password and each assignment decrypts, so serialized output carries
        /// only the encrypted form. Code that needs the real text uses PlainPassword or
        /// SetPlainPassword.
        /// </summary>
        [DataMember(EmitDefaultValue = false) ]
        public string Password { get { return _rijandelEncryption.Encrypt(_password); } set { _password = _rijandelEncryption.Decrypt(value); } }
        /// <summary>
        /// This is not a DataMember, so the plain text stays out of serialized output.
        /// </summary>
        public string PlainPassword { get { return _password; } set { _password = value; } }
        public void SetPlainPassword(string password)
        {
            _password = password;
        }

        [DataMember]
        public string ExternalEventSourceGuid { get { return _externalEventSourceGuid; } set { _externalEventSourceGuid = value; } }
        [DataMember]
        public string ExternalEventSourceTitle { get { return _externalEventSourceTitle; } set { _externalEventSourceTitle = value; } }

        [DataMember]
        public ConfiguredCameras ConfiguredCameras { get { return _configuredCameras; } set { _configuredCameras = value; } }

        /// <summary>
        /// Written in braces format ("B") and read back with Guid.Parse, which throws on text that
        /// is not a guid.
        /// </summary>
        [DataMember]
        public string Guid { get { return _guid.ToString("B"); } set { _guid = System.Guid.Parse(value); } }

        [DataMember]
        public bool UseCustomExternalEventSourceGuid { get { return _useCustomExternalEventSourceGuid; } set { _useCustomExternalEventSourceGuid = value; } }

        [DataMember]
        public bool PredefinedEventsRegistered { get { return _predefinedEventsRegistered; } set { _predefinedEventsRegistered = value; } }


        /// <summary>
        /// Built under the instance lock so it never mixes old and new values. For example, user
        /// op, server host and port 8080 give op@host:8080, and a null port gives op@host.
        /// </summary>
        public string Token
        {
            get
            {
                lock(this)
                {                    
                    return _user + "@" + _server + (_port != null ? ":" + _port.Value : "");
                }
            }
        }

        // Private fields
        private string _server;                            
        private ushort? _port;
        private string _user;
        private string _password;

        private string _externalEventSourceGuid;        
        private string _externalEventSourceTitle;
        private ConfiguredCameras _configuredCameras = new ConfiguredCameras();
        private System.Guid _guid;
        private RijandelEncryption _rijandelEncryption;
        private SerializableDictionary<string, uint> _tagRowFormats = new SerializableDictionary<string, uint>();
        private bool _useCustomExternalEventSourceGuid;
        private bool _predefinedEventsRegistered;
    }
}

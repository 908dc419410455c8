/*
 * Keeps the service's persistent configuration: scalar values live in the application settings
 * store, while the known-subject collection is loaded from KnownSubjects.xml in the program data
 * folder and written back there. The constructor reads both stores. Save writes the settings and
 * then rewrites the subject XML. Two monitors guard the shared state: _lock covers servers and
 * subjects, and _tagLock covers tags. Code that needs both takes _lock first. Changing the frame
 * archive location validates write access before the value is stored, and subscribers to
 * FrameArchiveLocationChanged are told about the new path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml;

namespace FaceRecognitionService
{
    public class Configuration : IEngineConfiguration, IServiceConfiguration
    {
        /// <summary>
        /// Backing delegate for the event below. The add and remove accessors only ever replace it
        /// by compare-and-swap.
        /// </summary>
        private FrameArchiveLocationChangedHandler _frameArchiveLocationChanged;

        public event FrameArchiveLocationChangedHandler FrameArchiveLocationChanged
        {
            // Lock-free subscribe: build the combined delegate from a snapshot, then swap it in
            // only if the field still holds that snapshot. If another thread changed it in
            // between, CompareExchange returns the newer value and the loop retries from there, so
            // no concurrent subscription is lost.
            add
            {
                FrameArchiveLocationChangedHandler handler;
                FrameArchiveLocationChangedHandler original = _frameArchiveLocationChanged;
                do
                {
                    handler = original;
                    FrameArchiveLocationChangedHandler updated = (FrameArchiveLocationChangedHandler)System.Delegate.Combine(handler, value);
                    original = Interlocked.CompareExchange<FrameArchiveLocationChangedHandler>(ref _frameArchiveLocationChanged, updated, handler);
                }
                while (original != handler);
            }
            // Same compare-and-swap retry as add, using Delegate.Remove. Removing a handler that
            // was never added leaves the delegate unchanged, and the loop then exits on its first
            // pass.
            remove
            {
                FrameArchiveLocationChangedHandler handler;
                FrameArchiveLocationChangedHandler original = _frameArchiveLocationChanged;
                do
                {
                    handler = original;
                    FrameArchiveLocationChangedHandler updated = (FrameArchiveLocationChangedHandler)System.Delegate.Remove(handler, value);
                    original = Interlocked.CompareExchange<FrameArchiveLocationChangedHandler>(ref _frameArchiveLocationChanged, updated, handler);
                }
                while (original != handler);
            }
        }
        /// <summary>
        /// In-memory counter behind GetUnknownSubjectId. It is seeded from the stored setting and
        /// written back only by SaveUnknownSubjectId or by the UnknownSubjectCounter setter.
        /// </summary>
        private long _unknownSubjectCounter;
        /// <summary>
        /// Constructed with 256. It encrypts and decrypts the HTTP password and the activation
        /// timestamp before they touch the settings store.
        /// </summary>
        private RijandelEncryption _rijandelEncryption;
        private KnownSubjects _knownSubjects;
        private IExceptionLog _exceptionLog;

        /// <summary>
        /// Guards server and known-subject state. Save and RemoveTag take it before _tagLock, and
        /// any new code that needs both must keep that order.
        /// </summary>
        private object _lock = new object();
        private object _tagLock = new object();

        public Configuration(IExceptionLog exceptionLog)
        {
            _exceptionLog = exceptionLog;
            _rijandelEncryption = new RijandelEncryption(256);

            // ApplicationSettingsBase.Upgrade copies values from an earlier settings store.
            // Clearing the flag stops this from repeating once the settings are saved.
            if (Properties.Settings.Default.UpgradeNeeded)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeNeeded = false;
            }

            _unknownSubjectCounter = Properties.Settings.Default.UnknownSubjectCounter;

            // Any failure while reading the file, including a malformed document, lands in the
            // catch below. It is logged and replaced by an empty collection, so a bad file never
            // stops the constructor.
            DataContractSerializer knownSubjectsSerializer = new DataContractSerializer(typeof(KnownSubjects));
            try
            {
                string path = Path.Combine(Common.GetProgramDataPath(), "KnownSubjects.xml");
                if (File.Exists(path))
                {
                    using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    using (XmlReader xmlReader = XmlReader.Create(stream))
                    {
                        _knownSubjects = (KnownSubjects)knownSubjectsSerializer.ReadObject(xmlReader);
                    }
                    // Subjects that came from disk are marked persisted and valid. Code elsewhere
                    // can then tell them apart from faces added since the last load.
                    foreach (KnownSubject knownSubject in _knownSubjects)
                    {
                        foreach (KnownSubject.FaceEntry face in knownSubject.FaceEntries)
                        {
                            face.Persisted = true;
                            face.Valid = true;
                        }
                    }
                }
                else
                {
                    _knownSubjects = new KnownSubjects();
                }
            }
            catch (Exception ex)
            {
                _exceptionLog.LogException(ex);
                _knownSubjects = new KnownSubjects();
            }
        }

        public string HttpUsername
        {
            get { return Properties.Settings.Default.HttpUsername; }
            set { Properties.Settings.Default.HttpUsername = value; }
        }

        /// <summary>
        /// Returns and stores the raw settings value, which SetHttpPassword keeps in encrypted
        /// form. Assigning plain text here stores it unencrypted, and PlainHttpPassword would then
        /// try to decrypt it.
        /// </summary>
        public string HttpPassword
        {
            get { return Properties.Settings.Default.HttpPassword; }
            set { Properties.Settings.Default.HttpPassword = value; }
        }

        public string PlainHttpPassword
        {
            // Decrypts on every read, so the plain password is never held in a field.
            get { return _rijandelEncryption.Decrypt(Properties.Settings.Default.HttpPassword); }
        }

        public void SetHttpPassword(string password)
        {
            Properties.Settings.Default.HttpPassword = _rijandelEncryption.Encrypt(password);
        }

        public string ActivationTimeStamp
        {
            get
            {
                // An empty stored value is returned as-is instead of being passed to Decrypt. The
                // setter always encrypts, so any non-empty value is expected to be ciphertext.
                string atsString = Properties.Settings.Default.Ats;
                if (atsString.Length == 0)
                {
                    return atsString;
                }
                else
                {
                    return _rijandelEncryption.Decrypt(Properties.Settings.Default.Ats);
                }
            }

            set
            {
                Properties.Settings.Default.Ats = _rijandelEncryption.Encrypt(value);
            }
        }

        public ushort? HttpPort
        {
            get { return Properties.Settings.Default.HttpPort; }
            // Reading value.Value means the setter needs a non-null port. The nullable type only
            // exists to satisfy the property's declared shape.
            set { Properties.Settings.Default.HttpPort = value.Value; }
        }

        public string Language
        {
            get { return Properties.Settings.Default.Language; }
            set { Properties.Settings.Default.Language = value; }
        }

        public List<ConfiguredServer> Servers
        {
            // Returns the live settings list, not a copy, and it may be null when no server has
            // ever been added.
            get { return Properties.Settings.Default.ConfiguredServers; }
        }

        public List<KnownSubject> KnownSubjects
        {
            get
            {
                // Copies the collection under _lock so callers can enumerate it while other
                // threads add or remove subjects. The subjects inside are the same object
                // references, not copies.
                List<KnownSubject> res = new List<KnownSubject>();
                lock (_lock)
                {
                    foreach (KnownSubject knownSubject in _knownSubjects)
                    {
                        res.Add(knownSubject);
                    }
                }
                return res;
            }
        }

        public long UnknownSubjectCounter
        {
            // Reads the stored setting, not the in-memory counter. For example, if the setting is
            // 41 and GetUnknownSubjectId is called twice (returning 42 and 43), this still reports
            // 41 until SaveUnknownSubjectId writes 43.
            get { return Properties.Settings.Default.UnknownSubjectCounter; }
            set
            {
                Properties.Settings.Default.UnknownSubjectCounter = value;
                _unknownSubjectCounter = value;
            }
        }

        public string ODBCConnectionString
        {
            get { return Properties.Settings.Default.ODBCConnectionString; }
            set { Properties.Settings.Default.ODBCConnectionString = value; }
        }

        public LicenseType LicenseType
        {
            // Enum.Parse is case-sensitive here and throws ArgumentException when the stored text
            // names no LicenseType member.
            get { return (LicenseType)Enum.Parse(typeof(LicenseType), Properties.Settings.Default.LicenseType); }
            set { Properties.Settings.Default.LicenseType = value.ToString(); }
        }

        public string TrialActivationRequestId
        {
            get { return Properties.Settings.Default.TrialActivationRequestId; }
            set { Properties.Settings.Default.TrialActivationRequestId = value; }
        }

        public string TrialActivationId
        {
            get { return Properties.Settings.Default.TrialActivationId; }
            set { Properties.Settings.Default.TrialActivationId = value; }
        }

        public string LicenseKey
        {
            get { return Properties.Settings.Default.LicenseKey; }
            set { Properties.Settings.Default.LicenseKey = value; }
        }

        public uint MaximumExceptionLogSize
        {
            get { return Properties.Settings.Default.MaximumExceptionLogSize; }
            set { Properties.Settings.Default.MaximumExceptionLogSize = value; }
        }

        public string LicenseData
        {
            get { return Properties.Settings.Default.LicenseData; }
            set { Properties.Settings.Default.LicenseData = value; }
        }

        public string FrameArchiveLocation
        {
            get { return Properties.Settings.Default.FrameArchiveLocation; }
            set
            {
                // check if we can write to location
                if (!Directory.Exists(value))
                {
                    // The directory is created before permissions are checked. A rejected path can
                    // therefore still leave a new, empty directory behind.
                    Directory.CreateDirectory(value);
                }
                DirectorySecurity sec = null;
                bool allow = false;
                bool deny = false;
                try
                {
                    sec = Directory.GetAccessControl(value);
                }
                catch (PlatformNotSupportedException)
                {
                    // Without ACLs (Mono on Unix) the system's own write access check decides.
                    allow = new Mono.Unix.UnixDirectoryInfo(value).CanAccess(Mono.Unix.Native.AccessModes.W_OK);
                }
                if (sec != null)
                {
                    // Both explicit and inherited rules are returned, and their identities are
                    // expressed as SecurityIdentifiers. Rules are not matched against the current
                    // user, so a rule for any account counts.
                    AuthorizationRuleCollection rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
                    foreach (FileSystemAccessRule rule in rules)
                    {
                        // A rule counts only if its rights contain every bit of FileSystemRights.Write.
                        // Rules holding just some of those bits set neither flag.
                        if ((FileSystemRights.Write & rule.FileSystemRights) == FileSystemRights.Write)
                        {
                            if (rule.AccessControlType == AccessControlType.Allow)
                            {
                                allow = true;
                            }
                            else if (rule.AccessControlType == AccessControlType.Deny)
                            {
                                deny = true;
                            }
                        }
                    }
                }
                // With ACLs, the path is accepted only when some matching Allow rule exists and no
                // matching Deny rule exists. A single matching Deny rejects it even when an Allow is
                // also present. Without ACLs, the write access check above decides.
                if (!allow || deny)
                {
                    throw new ApplicationException("the frame archive location " + value + " lacks write permissions");
                }

                // The handler is captured only when the path really changes, so setting the same
                // value again raises no event. The setting is updated before the handlers run,
                // which means they see the new value when they read it back.
                FrameArchiveLocationChangedHandler framesArchiveChanged = null;
                if (Properties.Settings.Default.FrameArchiveLocation != value)
                {
                    framesArchiveChanged = this._frameArchiveLocationChanged;
                }
                Properties.Settings.Default.FrameArchiveLocation = value;
                if (framesArchiveChanged != null)
                {
                    framesArchiveChanged(this, value);
                }
            }
        }

        public byte? FrameArchiveQuota
        {
            get { return Properties.Settings.Default.FrameArchiveQuota; }
            set { Properties.Settings.Default.FrameArchiveQuota = value.Value; }
        }

        public List<Tag> Tags
        {
            get
            {
                // Returns a snapshot taken under _tagLock. The result is empty, never null, when
                // no tags exist.
                List<Tag> res = new List<Tag>();
                lock (_tagLock)
                {
                    if (Properties.Settings.Default.Tags != null)
                    {
                        foreach (Tag tag in Properties.Settings.Default.Tags)
                        {
                            res.Add(tag);
                        }
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// A server counts as a duplicate when ConfiguredServer.IsEqual matches an existing entry.
        /// In that case nothing changes and false is returned. A new server gets its Guid after
        /// being added and before Save, so the saved settings include it.
        /// </summary>
        public bool AddServer(ConfiguredServer configuredServer)
        {
            lock (_lock)
            {
                if (FindServer(configuredServer) == null)
                {
                    if (Properties.Settings.Default.ConfiguredServers == null)
                    {
                        Properties.Settings.Default.ConfiguredServers = new List<ConfiguredServer>();
                    }
                    Properties.Settings.Default.ConfiguredServers.Add(configuredServer);
                    configuredServer.GenerateGuid();
                    Save();
                    return true;
                }
            }
            return false;
        }

        public bool IsSingleServerConfigured(out string guid, out string title)
        {
            guid = null;
            title = null;

            lock (_lock)
            {
                // True only for exactly one server; zero servers or several both return false,
                // with both out values left null.
                if (Properties.Settings.Default.ConfiguredServers != null && Properties.Settings.Default.ConfiguredServers.Count == 1)
                {
                    guid = Properties.Settings.Default.ConfiguredServers[0].Guid;
                    title = Properties.Settings.Default.ConfiguredServers[0].Server;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike most mutators here, this one persists right away. It calls Save while still
        /// holding _lock, which is allowed because Monitor locks are re-entrant on the same thread.
        /// </summary>
        public void AddKnownSubject(KnownSubject knownSubject)
        {
            lock (_lock)
            {
                if (_knownSubjects == null)
                {
                    _knownSubjects = new KnownSubjects();
                }
                _knownSubjects.Add(knownSubject);
                Save();
            }
        }

        /// <summary>
        /// Tag names must be unique, compared by exact string equality. A tag is given a Guid only
        /// when it is accepted. No Save happens here, so the tag reaches disk at the next Save.
        /// </summary>
        public bool AddTag(Tag tag)
        {
            lock (_tagLock)
            {
                if (Properties.Settings.Default.Tags == null)
                {
                    Properties.Settings.Default.Tags = new List<Tag>();
                }
                if (!Properties.Settings.Default.Tags.Exists(delegate(Tag existingTag)
                    {
                        return existingTag.Name == tag.Name;
                    }))
                {
                    tag.GenerateGuid();
                    Properties.Settings.Default.Tags.Add(tag);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Besides removing the tag, this detaches it from every known subject whose Tag holds that
        /// Guid, so no subject keeps pointing at a removed tag. It returns the removed tag, or null
        /// when no tag has that Guid.
        /// </summary>
        public Tag RemoveTag(string tagGuid)
        {
            // The locks are taken in Save's order, _lock then _tagLock.
            lock (_lock)
            lock (_tagLock)
            {
                if (Properties.Settings.Default.Tags != null)
                {
                    Tag tag = Properties.Settings.Default.Tags.Find(delegate(Tag existingTag)
                    {
                        return existingTag.Guid == tagGuid;
                    });
                    if (tag != null)
                    {
                        lock (_lock)
                        {
                            foreach (KnownSubject knownSubject in _knownSubjects)
                            {
                                if (knownSubject.Tag == tagGuid)
                                {
                                    knownSubject.Tag = null;
                                }
                            }
                        }
                        Properties.Settings.Default.Tags.Remove(tag);
                        return tag;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes no lock itself. AddServer and HasServer call it while holding _lock.
        /// </summary>
        private ConfiguredServer FindServer(ConfiguredServer configuredServer)
        {
            if (Properties.Settings.Default.ConfiguredServers == null)
            {
                return null;
            }
            return Properties.Settings.Default.ConfiguredServers.Find(delegate(ConfiguredServer server)
            {
                return server.IsEqual(configuredServer);
            });
        }

        /// <summary>
        /// Searches servers in list order and returns the first camera whose Guid matches, along
        /// with its owning server through the out parameter. When nothing matches, both results are
        /// null.
        /// </summary>
        public ConfiguredCamera FindCameraByGuid(string cameraGuid, out ConfiguredServer configuredServer)
        {
            configuredServer = null;
            lock (_lock)
            {
                if (Properties.Settings.Default.ConfiguredServers == null)
                {
                    return null;
                }
                foreach (ConfiguredServer server in Properties.Settings.Default.ConfiguredServers)
                {
                    ConfiguredCamera res = server.ConfiguredCameras.Find(delegate(ConfiguredCamera camera)
                    {
                        return camera.Guid == cameraGuid;
                    });
                    if (res != null)
                    {
                        configuredServer = server;
                        return res;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes no lock. HasServer(string) and RemoveServer wrap it in _lock.
        /// </summary>
        public ConfiguredServer FindServerByGuid(string serverGuid)
        {
            if (Properties.Settings.Default.ConfiguredServers == null)
            {
                return null;
            }
            return Properties.Settings.Default.ConfiguredServers.Find(delegate(ConfiguredServer server)
            {
                return server.Guid == serverGuid;
            });
        }

        /// <summary>
        /// Matches on Token instead of Guid and returns the first such server, or null. It takes no
        /// lock.
        /// </summary>
        public ConfiguredServer FindServerByToken(string serverToken)
        {
            if (Properties.Settings.Default.ConfiguredServers == null)
            {
                return null;
            }
            return Properties.Settings.Default.ConfiguredServers.Find(delegate(ConfiguredServer server)
            {
                return server.Token == serverToken;
            });
        }

        /// <summary>
        /// Returns the shared subject object itself. Changes made to it by the caller are written
        /// out at the next Save.
        /// </summary>
        public KnownSubject FindSubjectByGuid(string subjectGuid)
        {
            lock (_lock)
            {
                return _knownSubjects.Find(delegate(KnownSubject subject)
                {
                    return subject.Guid == subjectGuid;
                });
            }
        }

        public Tag FindTagByGuid(string tagGuid)
        {
            lock (_tagLock)
            {
                if (Properties.Settings.Default.Tags != null)
                {
                    return Properties.Settings.Default.Tags.Find(delegate(Tag tag)
                    {
                        return tag.Guid == tagGuid;
                    });
                }
            }
            return null;
        }

        /// <summary>
        /// Atomic increment of the in-memory counter, so concurrent callers each get a distinct id.
        /// For example, a loaded value of 10 yields 11, then 12, and so on. The value is not
        /// persisted here.
        /// </summary>
        public long GetUnknownSubjectId()
        {
            return Interlocked.Increment(ref _unknownSubjectCounter);
        }

        /// <summary>
        /// Maps a subject Guid to its Id and throws ApplicationException instead of returning null
        /// when the Guid is unknown.
        /// </summary>
        public string GetKnownSubjectId(string subjectGuid)
        {
            lock (_lock)
            {
                KnownSubject subject = _knownSubjects.Find(delegate(KnownSubject s)
                {
                    return s.Guid == subjectGuid;
                });
                if (subject != null)
                {
                    return subject.Id;
                }
                else
                {
                    throw new ApplicationException(string.Format("subject with guid {0} was not found", subjectGuid));
                }
            }
        }

        /// <summary>
        /// Copies the in-memory counter into settings and saves only the settings store, leaving
        /// KnownSubjects.xml untouched.
        /// </summary>
        public void SaveUnknownSubjectId()
        {
            Properties.Settings.Default.UnknownSubjectCounter = _unknownSubjectCounter;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Returns the existing matching server, or null. Despite the name, callers get the object,
        /// not a bool.
        /// </summary>
        public ConfiguredServer HasServer(ConfiguredServer configuredServer)
        {
            lock (_lock)
            {
                return FindServer(configuredServer);
            }
        }

        public bool HasServer(string serverGuid)
        {
            lock (_lock)
            {
                return FindServerByGuid(serverGuid) != null;
            }
        }

        /// <summary>
        /// Hands back the removed server's Token so the caller can still use it after the entry is
        /// gone. Removal is saved immediately.
        /// </summary>
        public bool RemoveServer(string serverGuid, out string serverToken)
        {
            serverToken = null;
            lock (_lock)
            {
                ConfiguredServer server = FindServerByGuid(serverGuid);
                if (server != null)
                {
                    serverToken = server.Token;
                    Properties.Settings.Default.ConfiguredServers.Remove(server);
                    Save();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool RemoveSubject(string subjectGuid)
        {
            lock (_lock)
            {
                // True only when exactly one subject matched. Zero matches give false, and several
                // matches are all removed yet still give false. Nothing is saved here.
                return _knownSubjects.RemoveAll(delegate(KnownSubject subject)
                {
                    return subject.Guid == subjectGuid;
                }) == 1;
            }
        }

        public void Save()
        {
            // Takes both locks in the fixed order _lock then _tagLock, so servers, tags and
            // subjects are written as one consistent state.
            lock (_lock)
            {
                lock (_tagLock)
                {
                    if (Properties.Settings.Default.ConfiguredServers != null)
                    {
                        // Assigns a fresh list holding the same servers back to the setting, so
                        // the settings store holds a new list reference when it is saved.
                        Properties.Settings.Default.ConfiguredServers = new List<ConfiguredServer>(Properties.Settings.Default.ConfiguredServers);
                    }
                    // Settings are saved first. A failure while writing the subject XML below does
                    // not undo them.
                    Properties.Settings.Default.Save();

                    // save known subjects

                    try
                    {
                        DataContractSerializer knownSubjectsSerializer = new DataContractSerializer(typeof(KnownSubjects));
                        // FileMode.Create truncates any existing file. Errors here are logged and
                        // swallowed, so Save does not throw when the subject file cannot be
                        // written.
                        using (Stream stream = new FileStream(Path.Combine(Common.GetProgramDataPath(), "KnownSubjects.xml"), FileMode.Create, FileAccess.Write))
                        using (XmlWriter xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings() { Indent = true }))
                        {
                            xmlWriter.WriteStartDocument();
                            knownSubjectsSerializer.WriteObject(xmlWriter, _knownSubjects);
                        }
                    }
                    catch (Exception ex)
                    {
                        _exceptionLog.LogException(ex);
                    }
                }
            }
        }
    }
}

// Stands in for the recorder's COM client kit and for the recorder it talks to. A recorder is a folder
// under $DVR_STANDIN_ROOT named like the server part of the host; each subfolder is a camera whose JPEG
// files (name order, looping) are its video; a file named "disabled" disables the camera.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DVRClientKitModule
{
    public delegate void _DVRClientKitEvents_OnExternalEventsRequestedEventHandler(string sGuid, DateTime fFromTime, DateTime fTillTime, CCkExternalEventRequestFilters pFilters, CCkExternalEventRequest pRequest);

    /// <summary>
    /// Takes the place of the interop attribute in the interface files compiled here: types bearing the
    /// real one count as embedded interop types, which the compiler does not let other assemblies use.
    /// </summary>
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute() { }
        /// <summary>
        /// Scope and identifier are dropped here, whereas the framework's TypeIdentifierAttribute
        /// keeps them in its Scope and Identifier properties.
        /// </summary>
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }

    public class CDVRClientKit
    {
        public event _DVRClientKitEvents_OnSampleEventHandler OnSample;
        public event _DVRClientKitEvents_OnServerConnectingEventHandler OnServerConnecting;
        public event _DVRClientKitEvents_OnServerConnectedEventHandler OnServerConnected;
        public event _DVRClientKitEvents_OnServerDisconnectedEventHandler OnServerDisconnected;
        public event _DVRClientKitEvents_OnExternalEventsRequestedEventHandler OnExternalEventsRequested;

        public ICkServer CreateServer(string customTitle)
        {
            return new RecorderServer(this) { CustomTitle = customTitle };
        }

        /// <summary>
        /// Recorder side: asks the service for its stored events and returns those added to the request,
        /// or null when the request was not completed within ten seconds.
        /// </summary>
        public CCkExternalEvent[] RequestExternalEvents(string sourceGuid, DateTime fromTime, DateTime tillTime, CCkExternalEventRequestFilters filters)
        {
            var request = new CCkExternalEventRequest();
            var handler = OnExternalEventsRequested;
            if (handler != null)
                handler(sourceGuid, fromTime, tillTime, filters, request);
            return request.Completed.WaitOne(10000) ? request.Events.ToArray() : null;
        }

        internal void Connecting(ICkServer server) { var h = OnServerConnecting; if (h != null) h(server); }
        internal void Connected(ICkServer server) { var h = OnServerConnected; if (h != null) h(server, 0); }
        internal void Disconnected(ICkServer server, int result) { var h = OnServerDisconnected; if (h != null) h(server, result); }
        internal void Sample(ICkMediaDevice device, ICkSample sample) { var h = OnSample; if (h != null) h(device, sample); }
    }

    internal class RecorderServer : ICkServer
    {
        /// <summary>Event sources registered on each recorder (host folder), kept while the process runs.</summary>
        private static readonly Dictionary<string, Dictionary<string, ExternalEventSource>> _sources = new Dictionary<string, Dictionary<string, ExternalEventSource>>();
        private readonly CDVRClientKit _kit;
        private readonly Dictionary<string, MediaDevice> _devices = new Dictionary<string, MediaDevice>();
        private Timer _timer;
        private bool? _connected;

        public RecorderServer(CDVRClientKit kit) { _kit = kit; }

        public string Host { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public bool AutoReconnect { get; set; }
        public string CustomTitle { get; set; }

        internal string ServerName { get { return (Host ?? "").Split(':')[0]; } }

        internal string Folder
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("DVR_STANDIN_ROOT");
                return string.IsNullOrEmpty(root) || ServerName.Length == 0 ? null : Path.Combine(root, ServerName);
            }
        }

        /// <summary>
        /// Raises OnServerConnecting, then from a timer thread OnServerConnected(0) when the host folder
        /// exists, else OnServerDisconnected(2). With AutoReconnect the folder is checked every three
        /// seconds and each change is reported.
        /// </summary>
        public void Connect()
        {
            _kit.Connecting(this);
            lock (_devices)
            {
                _connected = null;
                if (_timer == null)
                    _timer = new Timer(Check, null, 0, 3000);
            }
        }

        private void Check(object state)
        {
            lock (_devices)
            {
                bool exists = false;
                try { exists = Folder != null && Directory.Exists(Folder); } catch (ArgumentException) { }
                if (exists == _connected)
                    return;
                _connected = exists;
                if (!exists && !AutoReconnect)
                {
                    _timer.Dispose();
                    _timer = null;
                }
                try
                {
                    if (exists) _kit.Connected(this); else _kit.Disconnected(this, 2);
                }
                catch (Exception) { }
            }
        }

        public object GetMediaDevices()
        {
            lock (_devices)
            {
                string folder = _connected == true ? Folder : null;
                if (folder == null || !Directory.Exists(folder))
                    return new object[0];
                var result = new List<object>();
                foreach (string path in Directory.GetDirectories(folder).OrderBy(p => p, StringComparer.Ordinal))
                {
                    MediaDevice device;
                    if (!_devices.TryGetValue(path, out device))
                        _devices[path] = device = new MediaDevice(_kit, ServerName, path);
                    result.Add(device);
                }
                return result.ToArray();
            }
        }

        private Dictionary<string, ExternalEventSource> Sources
        {
            get
            {
                string key = Path.GetFullPath(Folder);
                Dictionary<string, ExternalEventSource> sources;
                if (!_sources.TryGetValue(key, out sources))
                    _sources[key] = sources = new Dictionary<string, ExternalEventSource>();
                return sources;
            }
        }

        public string RegisterExternalEventSource(CCkExternalEventSourceConfiguration pConfiguration)
        {
            string guid = string.IsNullOrEmpty(pConfiguration.Guid) ? System.Guid.NewGuid().ToString("B").ToUpperInvariant() : pConfiguration.Guid;
            var source = new ExternalEventSource(guid, Path.Combine(Folder, "events.log"));
            foreach (string target in (string[])pConfiguration.Targets ?? new string[0])
                source.AddTarget(target);
            lock (_sources) Sources[guid] = source;
            return guid;
        }

        public void UnregisterExternalEventSource(string sGuid)
        {
            lock (_sources) Sources.Remove(sGuid ?? "");
        }

        public ICkExternalEventSource ConnectExternalEventSource(string sGuid)
        {
            ExternalEventSource source;
            lock (_sources)
                if (!Sources.TryGetValue(sGuid ?? "", out source))
                    throw new COMException("External event source " + sGuid + " is not registered.");
            return source;
        }

        public bool IsExternalEventSourceRegistered(string sGuid)
        {
            lock (_sources) return Sources.ContainsKey(sGuid ?? "");
        }
    }

    internal class MediaDevice : ICkMediaDevice
    {
        private readonly CDVRClientKit _kit;
        private readonly string _folder;
        private Timer _timer;
        private int _next;

        public MediaDevice(CDVRClientKit kit, string serverName, string folder)
        {
            _kit = kit;
            _folder = folder;
            Title = Path.GetFileName(folder);
            using (var md5 = MD5.Create())
                Guid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(serverName.ToLowerInvariant() + "/" + Title))).ToString("B").ToUpperInvariant();
        }

        public string Title { get; set; }
        public string Guid { get; private set; }
        public bool Enabled { get { return !File.Exists(Path.Combine(_folder, "disabled")); } }

        public string GetIdentifier() { return Guid; }

        /// <summary>Sends the camera's JPEG frames, four a second, until StopLiveView.</summary>
        public void StartLiveView()
        {
            lock (this)
                if (_timer == null)
                    _timer = new Timer(SendFrame, null, 0, 250);
        }

        public void StopLiveView()
        {
            lock (this)
            {
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }

        private void SendFrame(object state)
        {
            if (!Monitor.TryEnter(this))
                return;
            try
            {
                string[] frames = Directory.GetFiles(_folder).Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();
                if (frames.Length > 0 && _timer != null)
                    _kit.Sample(this, new Sample(File.ReadAllBytes(frames[_next++ % frames.Length])));
            }
            catch (Exception) { }
            finally { Monitor.Exit(this); }
        }
    }

    /// <summary>A key frame holding JPEG bytes in unmanaged memory, freed when the sample is collected.</summary>
    internal class Sample : ICkSample
    {
        public Sample(byte[] jpeg)
        {
            Time = DateTime.Now;
            Size = (uint)jpeg.Length;
            Data = Marshal.AllocHGlobal(jpeg.Length);
            Marshal.Copy(jpeg, 0, Data, jpeg.Length);
        }

        ~Sample() { Marshal.FreeHGlobal(Data); }

        public DateTime Time { get; private set; }
        public bool IsKeyFrame { get { return true; } }
        public uint Size { get; private set; }
        public IntPtr Data { get; private set; }
    }

    /// <summary>
    /// A registered event source of a recorder. What it is given it keeps (public for tests); each event
    /// is appended to events.log in the host folder as: time, target, event text, row format, target events.
    /// </summary>
    public class ExternalEventSource : ICkExternalEventSource
    {
        private readonly string _log;
        private uint _lastRowFormat;

        internal ExternalEventSource(string guid, string log)
        {
            Guid = guid;
            _log = log;
            Targets = new List<string>();
            TargetEvents = new Dictionary<string, string>();
            RowFormats = new Dictionary<uint, CCkExternalEventSourceUiRowFormat>();
        }

        public string Guid { get; private set; }
        public List<string> Targets { get; private set; }
        /// <summary>Target event titles by identifier.</summary>
        public Dictionary<string, string> TargetEvents { get; private set; }
        public Dictionary<uint, CCkExternalEventSourceUiRowFormat> RowFormats { get; private set; }

        public void OnExternalEvent(CCkExternalEvent pExternalEvent)
        {
            string line = string.Join("\t", pExternalEvent.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"), pExternalEvent.Target,
                (pExternalEvent.Event ?? "").Replace("\n", " | "), pExternalEvent.RowFormatIdentifier,
                string.Join(",", pExternalEvent.TargetEvents ?? new object[0]));
            lock (this) File.AppendAllText(_log, line + Environment.NewLine);
        }

        public void AddTarget(string sTarget) { lock (this) if (!Targets.Contains(sTarget)) Targets.Add(sTarget); }
        public void RemoveTarget(string sTarget) { lock (this) Targets.Remove(sTarget); }

        public uint AddRowFormat(CCkExternalEventSourceUiRowFormat pRowFormat)
        {
            lock (this)
            {
                RowFormats[++_lastRowFormat] = pRowFormat;
                return _lastRowFormat;
            }
        }

        public void RemoveRowFormat(int nRowFormatIdentifier)
        {
            lock (this)
                if (!RowFormats.Remove((uint)nRowFormatIdentifier))
                    throw new ArgumentException("Unknown row format " + nRowFormatIdentifier);
        }

        public void AddTargetEvent(string sTargetEventTitle, string sTargetEventIdentifier) { lock (this) TargetEvents[sTargetEventIdentifier] = sTargetEventTitle; }
        public void RemoveTargetEvent(string sTargetEventIdentifier) { lock (this) TargetEvents.Remove(sTargetEventIdentifier); }
    }
}

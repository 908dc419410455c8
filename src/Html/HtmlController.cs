/*
 * Serves the web console: each GET action builds a view model from the shared configuration, the
 * server manager and the licence state, and View renders it as UTF-8 HTML through the Razor
 * service. Each POST action reads the url-encoded body through ReadForm and builds a model from
 * the posted values. When Validate fails, the same template is rendered again with that model, so
 * the entered values come back. On success the change goes to the configuration first and then to
 * the server manager, is saved, and the browser is redirected to the list page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using RazorEngine.Templating;

namespace FaceRecognitionService.Html
{
    /// <summary>
    /// The web console: every page is a compiled template rendered from its view model. Forms post
    /// application/x-www-form-urlencoded and go back to their list page when they succeed.
    /// </summary>
    public partial class HtmlController : ApiController
    {
        /// <summary>
        /// Passed to DiagnosticsViewModel as the page size, together with the requested page
        /// number.
        /// </summary>
        private const uint MessagesPerPage = 50;
        // The eye distance has no engine minimum beyond the camera form's own check.
        private const uint EngineMinimumInterocularDistance = 0;

        /// <summary>
        /// These services are injected once per controller instance, and the controller keeps no
        /// other state, so each request works only on these shared objects.
        /// </summary>
        private Configuration _configuration;
        private IFaceManager _faceManager;
        private IDiagnosticsLog _diagnosticsLog;
        private IServerManager _serverManager;
        private IWebEngine _webEngine;
        private IRecognitionEngine _recognitionEngine;
        private IExceptionLog _exceptionLog;
        private IRazorEngineService _razorEngineService;

        public HtmlController(Configuration configuration, IFaceManager faceManager, IDiagnosticsLog diagnosticsLog, IServerManager serverManager,
            IWebEngine webEngine, IRecognitionEngine recognitionEngine, IExceptionLog exceptionLog, IRazorEngineService razorEngineService)
        {
            _configuration = configuration;
            _faceManager = faceManager;
            _diagnosticsLog = diagnosticsLog;
            _serverManager = serverManager;
            _webEngine = webEngine;
            _recognitionEngine = recognitionEngine;
            _exceptionLog = exceptionLog;
            _razorEngineService = razorEngineService;
        }

        [HttpGet]
        public HttpResponseMessage Index()
        {
            return View("Index", IndexViewModel.CreateViewModel(GetLicenseInfo()));
        }

        [HttpGet]
        public HttpResponseMessage Servers()
        {
            // The configured servers are paired with the server manager, so the view can show each
            // server's connection state next to its settings.
            return View("Servers", new ServersViewModel(new ConfiguredServers(_configuration.Servers), _serverManager, GetLicenseInfo()));
        }

        /// <summary>
        /// The server table that the Servers page embeds; it reloads itself to follow the connection state.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage ServerList()
        {
            return View("ServerList", new ServersViewModel(new ConfiguredServers(_configuration.Servers), _serverManager, GetLicenseInfo()));
        }

        /// <summary>
        /// Without a guid the form adds a server, with one it edits that server.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Server(string guid = null)
        {
            // An absent guid becomes an empty string so the lookup always gets a key. An unknown
            // guid is treated the same as a missing one and opens the Add form.
            ConfiguredServer configuredServer = _configuration.FindServerByGuid(guid ?? "");
            ServerViewModelAction action = configuredServer == null ? ServerViewModelAction.Add : ServerViewModelAction.Edit;
            if (configuredServer == null)
            {
                // The blank server for the Add form starts with an empty external event source
                // guid and the product's default title. The argument order matches the one
                // PostServer uses.
                configuredServer = new ConfiguredServer(null, null, null, null, "", ProductInfo.DefaultExternalEventSourceTitle);
            }
            return View("Server", new ServerViewModel(configuredServer, action, GetLicenseInfo()));
        }

        [HttpPost, ActionName("Server")]
        public HttpResponseMessage PostServer()
        {
            NameValueCollection form = ReadForm();
            // The posted guid decides between Add and Edit by the same rule as the GET form, so a
            // missing or unknown guid adds a new server.
            ConfiguredServer existingServer = _configuration.FindServerByGuid(form["guid"] ?? "");
            ushort port;
            // A port that is missing, not a number, or outside 0–65535 is passed on as null, so
            // "70000" and "" both give null. A checkbox is posted only when ticked, so its
            // presence alone means true.
            var configuredServer = new ConfiguredServer(form["server"], ushort.TryParse(form["port"], out port) ? port : (ushort?)null, form["user"], form["password"],
                form["externalEventSourceGuid"], form["externalEventSourceTitle"], form["useCustomExternalEventSourceGuid"] != null);
            var model = new ServerViewModel(configuredServer, existingServer == null ? ServerViewModelAction.Add : ServerViewModelAction.Edit, GetLicenseInfo());
            // Nothing in the configuration has changed at this point, so returning the form leaves
            // the stored state untouched.
            if (!model.Validate())
            {
                return View("Server", model);
            }
            if (existingServer == null)
            {
                // The server manager gets the server only when the configuration accepted it. A
                // refused addition changes nothing and still redirects.
                if (_configuration.AddServer(configuredServer))
                {
                    _serverManager.AddServer(configuredServer);
                }
            }
            else
            {
                // The server manager follows the change through ServerConfigurationChanged.
                existingServer.UpdateServerConfiguration(configuredServer.Server, configuredServer.Port, configuredServer.User, configuredServer.PlainPassword,
                    configuredServer.ExternalEventSourceGuid, configuredServer.ExternalEventSourceTitle, configuredServer.UseCustomExternalEventSourceGuid);
                // The stored object is updated in place rather than replaced, and Save then
                // persists the change.
                _configuration.Save();
            }
            return RedirectTo("Servers");
        }

        [HttpPost]
        public HttpResponseMessage RemoveServer()
        {
            string guid = ReadForm()["guid"] ?? "", serverToken;
            // The server manager is told only when the configuration actually removed a server. A
            // missing guid is passed as an empty string.
            if (_configuration.RemoveServer(guid, out serverToken))
            {
                _serverManager.RemoveServer(guid);
            }
            return RedirectTo("Servers");
        }

        [HttpGet]
        public HttpResponseMessage Cameras()
        {
            return View("Cameras", new CamerasViewModel(new ConfiguredServers(_configuration.Servers), GetLicenseInfo()));
        }

        /// <summary>
        /// The cameras a connected server offers (the Cameras page embeds it); no list when the server is not connected.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage CameraList(string server = "")
        {
            return View("CameraList", new CameraListViewModel(_serverManager.GetAvailableCameras(server), server));
        }

        /// <summary>
        /// With server, camera and title the form adds that camera of the server; with the camera
        /// alone it edits the configured camera.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Camera(string camera = "", string server = null, string title = "")
        {
            ConfiguredServer configuredServer = null;
            // Only an edit, where no server is given, looks the camera up in the configuration,
            // and that lookup also yields the server that owns it. When a server is given, the
            // camera is always treated as new.
            ConfiguredCamera configuredCamera = server == null ? _configuration.FindCameraByGuid(camera, out configuredServer) : null;
            if (configuredCamera == null)
            {
                // This is reached for Add and also for an edit whose camera is no longer
                // configured. The server is looked up by the given guid, or by an empty one when
                // none was given, and the fresh camera carries only the guid and title from the
                // query.
                configuredServer = _configuration.FindServerByGuid(server ?? "");
                configuredCamera = new ConfiguredCamera() { Guid = camera, Title = title };
            }
            // The action depends only on whether a server was given, so an unknown camera still
            // opens as Edit with a blank server title. The server guid is the given one, else the
            // found server's, else empty.
            return View("Camera", new CameraViewModel(configuredCamera, server == null ? CameraViewModelAction.Edit : CameraViewModelAction.Add, server ?? (configuredServer == null ? "" : configuredServer.Guid),
                configuredServer == null ? "" : configuredServer.Server, configuredCamera.Guid, configuredCamera.Title, GetLicenseInfo()));
        }

        [HttpPost, ActionName("Camera")]
        public HttpResponseMessage PostCamera()
        {
            NameValueCollection form = ReadForm();
            // A missing, negative or non-numeric field gives 0. For example, "-5" and "abc" both
            // give 0, and "30" gives 30.
            Func<string, uint> number = name => { uint value; return uint.TryParse(form[name], out value) ? value : 0; };
            // The engine limits are passed here exactly as they are passed to
            // UpdateCameraConfiguration below, so the add and edit paths use the same bounds.
            var camera = new ConfiguredCamera(form["camera"], form["title"], form["recognitionEnabled"] != null, form["detectUnknownPersons"] != null, number("faceAbscenceTimeout"),
                number("faceDeviationAngle"), number("minimumQualityLevel"), number("matchingThreshold"), number("minimumInterocularDistance"),
                number("unknownPersonIdentificationDelay"), form["saveRecognizedUnknownPersons"] != null, ActiveCamera.EngineFaceDeviationAngle, EngineMinimumInterocularDistance);
            // Any action value other than exactly the enum name "Edit" is taken as Add.
            CameraViewModelAction action = form["action"] == CameraViewModelAction.Edit.ToString() ? CameraViewModelAction.Edit : CameraViewModelAction.Add;
            var model = new CameraViewModel(camera, action, form["server"], form["serverTitle"], camera.Guid, camera.Title, GetLicenseInfo());
            DVRClientKitModule.ICkMediaDevice mediaDevice;
            ConfiguredServer configuredServer;
            ActiveServer activeServer;
            // Validate also resolves the media device, the configured server and the active server
            // for the camera. The code below uses them only after validation has passed.
            if (!model.Validate(_configuration, _serverManager, out mediaDevice, out configuredServer, out activeServer))
            {
                return View("Camera", model);
            }
            if (action == CameraViewModelAction.Add)
            {
                // The camera goes into the configuration first. If the manager cannot add it, it
                // is taken out again and the form shows the failure, so the configuration and the
                // manager stay in step and nothing is saved.
                configuredServer.AddCamera(camera);
                if (!_serverManager.AddServerCamera(activeServer, configuredServer, mediaDevice, camera))
                {
                    configuredServer.RemoveCamera(camera.Guid);
                    model.CameraAdditionFailed = true;
                    return View("Camera", model);
                }
            }
            else
            {
                // A camera removed meanwhile (for example in another window) is not added back.
                ConfiguredCamera configuredCamera = configuredServer.FindCamera(camera.Guid);
                if (configuredCamera == null)
                {
                    return RedirectTo("Cameras");
                }
                configuredCamera.UpdateCameraConfiguration(camera.RecognitionEnabled, camera.DetectUnknownPersons, camera.FaceAbscenceTimeout, camera.FaceDeviationAngle,
                    camera.MinimumQualityLevel, camera.MatchingThreshold, camera.MinimumInterocularDistance, camera.UnknownPersonIdentificationDelay,
                    camera.SaveRecognizedUnknownPersons, ActiveCamera.EngineFaceDeviationAngle, EngineMinimumInterocularDistance);
                // The manager receives the stored camera after it has taken the new values, not
                // the posted object.
                _serverManager.UpdateCamera(activeServer, configuredCamera);
            }
            // Saving happens only after the manager accepted or updated the camera, because every
            // failure path returns earlier.
            _configuration.Save();
            return RedirectTo("Cameras");
        }

        [HttpPost]
        public HttpResponseMessage RemoveCamera()
        {
            NameValueCollection form = ReadForm();
            ConfiguredServer configuredServer = _configuration.FindServerByGuid(form["server"] ?? "");
            // The save and the manager call run only when the camera was really removed from a
            // known server. An unknown server or camera just redirects.
            if (configuredServer != null && configuredServer.RemoveCamera(form["camera"]))
            {
                _configuration.Save();
                _serverManager.RemoveCamera(configuredServer.Guid, form["camera"]);
            }
            return RedirectTo("Cameras");
        }

        /// <summary>
        /// Newest messages first; search keeps those whose text contains it (any case). The view shows one page.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Diagnostics(uint page = 0, string search = null)
        {
            List<Message> messages = _diagnosticsLog.Messages;
            // Reversing in place turns the log's order into newest first, as the page shows it.
            messages.Reverse();
            if (!string.IsNullOrEmpty(search))
            {
                // Filtering runs before paging, so page numbers count only matching messages. An
                // empty or missing search keeps every message.
                messages.RemoveAll(message => message.Text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0);
            }
            return View("Diagnostics", new DiagnosticsViewModel(messages, page, MessagesPerPage, search, GetLicenseInfo()));
        }

        [HttpGet]
        public HttpResponseMessage Service()
        {
            return View("Service", new ServiceViewModel(_configuration, GetLicenseInfo()));
        }

        /// <summary>
        /// Valid settings are stored. A new language recompiles the templates; a new port or login
        /// restarts the web server after this answer has gone out.
        /// </summary>
        [HttpPost, ActionName("Service")]
        public HttpResponseMessage PostService()
        {
            NameValueCollection form = ReadForm();
            ushort port;
            int quota;
            // Values are gathered here and copied into the configuration only after validation, so
            // a rejected form leaves every stored setting as it was.
            var settings = new ServiceSettings()
            {
                HttpUsername = form["httpUsername"],
                PlainHttpPassword = form["httpPassword"],
                HttpPort = ushort.TryParse(form["httpPort"], out port) ? port : (ushort?)null,
                ODBCConnectionString = form["odbcConnectionString"],
                FrameArchiveLocation = form["frameArchiveLocation"],
                FrameArchiveQuota = int.TryParse(form["frameArchiveQuota"], out quota) && quota >= 0 ? (byte)Math.Min(quota, byte.MaxValue) : (byte?)null,
                Language = ProductInfo.Languages.Contains(form["language"]) ? form["language"] : _configuration.Language,
            };
            var model = new ServiceViewModel(settings, GetLicenseInfo());
            if (!model.Validate())
            {
                return View("Service", model);
            }
            // The archive location is applied first and alone because its setter can throw
            // ApplicationException. Catching that here shows the permission error before any other
            // setting has changed.
            try
            {
                _configuration.FrameArchiveLocation = settings.FrameArchiveLocation;
            }
            catch (ApplicationException)
            {
                model.FrameArchiveLocationLacksPermissions = true;
                return View("Service", model);
            }
            // This comparison must run before the assignments below overwrite the old port and
            // login it compares against.
            model.WebEngineRestarted = settings.HttpPort != _configuration.HttpPort || settings.HttpUsername != _configuration.HttpUsername
                || settings.PlainHttpPassword != _configuration.PlainHttpPassword;
            _configuration.HttpUsername = settings.HttpUsername;
            _configuration.SetHttpPassword(settings.PlainHttpPassword);
            _configuration.HttpPort = settings.HttpPort;
            _configuration.ODBCConnectionString = settings.ODBCConnectionString;
            _configuration.FrameArchiveQuota = settings.FrameArchiveQuota;
            // Templates are recompiled only on a real change of language. An unchanged value skips
            // the compile.
            if (settings.Language != _configuration.Language)
            {
                _configuration.Language = settings.Language;
                _webEngine.CompileEngineTemplates(_razorEngineService);
            }
            _configuration.Save();
            if (!model.WebEngineRestarted)
            {
                return RedirectTo("Service");
            }
            // The restart runs on another task, so this response, which reports the restart, is
            // produced before the web engine restarts.
            Task.Run(() => _webEngine.RestartWebEngine());
            return View("Service", model);
        }

        /// <summary>
        /// Runs the compiled template "templateName.cshtml" on the model.
        /// </summary>
        private HttpResponseMessage View(string templateName, object model)
        {
            var response = new HttpResponseMessage();
            // The model's runtime type is passed so that the template is run with the concrete
            // view model type.
            response.Content = new StringContent(_razorEngineService.Run(templateName + ".cshtml", model.GetType(), model));
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html") { CharSet = "utf-8" };
            return response;
        }

        private LicenseInfo GetLicenseInfo()
        {
            // Built fresh on every request from the configured licence type and the recognition
            // engine's current status, so each page shows the licence state as it is at that
            // moment.
            return new LicenseInfo(_configuration.LicenseType, _recognitionEngine.LicenseStatus);
        }

        private NameValueCollection ReadForm()
        {
            // Reads the whole body synchronously and parses it as url-encoded pairs. A key that is
            // absent from the form yields null, which the actions treat as unticked or empty.
            return HttpUtility.ParseQueryString(Request.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The Service form's values, validated before any of them is stored.
        /// </summary>
        private class ServiceSettings : IServiceConfiguration
        {
            public string HttpUsername { get; set; }
            public string PlainHttpPassword { get; set; }
            public ushort? HttpPort { get; set; }
            public string ODBCConnectionString { get; set; }
            public byte? FrameArchiveQuota { get; set; }
            public string FrameArchiveLocation { get; set; }
            public string Language { get; set; }
        }
    }
}

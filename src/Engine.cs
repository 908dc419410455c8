/*
 * Hosts the face recognition service. On construction it obtains licenses for the engine
 * components, builds the frame processor, server and face managers, compiles the embedded Razor
 * views, and opens a self-hosted Web API server whose controllers get their dependencies from a
 * Unity container. The licensing path reads the configuration to decide whether to promote a
 * trial, check trial dates, reinstall the local licensing service and rewrite its license file,
 * and only then requests each required component. The managers are rebuilt on every recognition
 * restart and must be registered in the container again afterwards, because controllers resolve
 * them from there. Stop closes the web server, disposes the container, stops the engine and saves
 * the configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;

using Unity;
using Unity.Lifetime;

using RazorEngine.Configuration;
using RazorEngine.Templating;

using FaceRecognitionService.Html;

using Neurotec.Licensing;

using System.Globalization;
using System.Collections.Generic;

namespace FaceRecognitionService
{
    /// <summary>
    /// Acts as both the web engine and the recognition engine given to controllers; the same
    /// instance is registered in the container under both interfaces.
    /// </summary>
    public class Engine : IWebEngine, IRecognitionEngine
    {
        private HttpSelfHostServer _httpSelfHostServer;
        private Configuration _configuration;
        private DatabaseSchema _databaseSchema = new DatabaseSchema();
        private FaceManager _faceManager;
        private ServerManager _serverManager;
        private IDiagnosticsLog _diagnosticsLog;
        private UnityContainer _unityContainer = new UnityContainer();
        /// <summary>
        /// Created once in the constructor and passed to every new ServerManager, so it outlives
        /// recognition restarts.
        /// </summary>
        private DatabaseEngine _databaseEngine;
        private IExceptionLog _exceptionLog;
        private Mode _mode;
        private IFrameProcessorManager _frameProcessorManager;
        private IFrameArchiveManager _frameArchiveManager;
        /// <summary>
        /// One client kit instance is shared by every ServerManager built across restarts.
        /// </summary>
        private DVRClientKitModule.CDVRClientKit _clientKit =
         new DVRClientKitModule.CDVRClientKit();
        /// <summary>
        /// Holds the components obtained in the current attempt. ObtainEngineComponents compares
        /// its count with the required list, so it is emptied through ReleaseEngineComponents after
        /// every failed attempt and on stop.
        /// </summary>
        private List<string> _obtainedComponents = new List<string>();
        /// <summary>
        /// Keeps its default value until ObtainEngineComponents or DeactivateLicense sets it; with
        /// LicenseType None the obtain path never sets it.
        /// </summary>
        private LicenseStatus _licenseStatus;
        private object _externalEventSourceLock = new object();

        public enum Mode
        {
            Console,
            Service,
        }

        /// <summary>
        /// The order of steps matters. The database engine must exist before StartRecognitionEngine
        /// builds the ServerManager, and the managers must exist before they are registered in the
        /// container below. The HTTP server opens last, after every dependency and compiled
        /// template is in place.
        /// </summary>
        public Engine(Configuration configuration, IDiagnosticsLog diagnosticsLog, IExceptionLog exceptionLog, IFrameArchiveManager frameArchiveManager, Mode mode) 
        {
            _mode = mode;
            _exceptionLog = exceptionLog;
            _configuration = configuration;
            _diagnosticsLog = diagnosticsLog;
            _frameArchiveManager = frameArchiveManager;
            _databaseEngine = new DatabaseEngine(_configuration.ODBCConnectionString, _exceptionLog, _diagnosticsLog, _configuration);
            StartRecognitionEngine();
            // Removes leftover RazorEngine working directories from the temp folder; any directory
            // that cannot be deleted is skipped silently.
            foreach (string pathToDirectory in Directory.EnumerateDirectories(Path.GetTempPath()))
            {
                try
                {
                    if (pathToDirectory.Contains("RazorEngine_"))
                    {
                        Directory.Delete(pathToDirectory, true);
                    }
                }
                catch (Exception)
                {
                }
            }
            const string viewPathTemplate = "FaceRecognitionService.Html.{0}";
            var config = new TemplateServiceConfiguration();
            // Templates are read from embedded resources, so the name Layout.cshtml resolves to
            // the resource FaceRecognitionService.Html.Layout.cshtml in this assembly.
            config.TemplateManager = new DelegateTemplateManager((name) =>
            {
                var resource = string.Format(viewPathTemplate, name);
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            });
            // Each registration is a singleton held by the container, so every controller resolved
            // through the DependencyResolver sees the same instances until they are registered
            // again.
            _unityContainer.RegisterInstance(_configuration, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance<IFaceManager>(_faceManager, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance(_diagnosticsLog, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance<IServerManager>(_serverManager, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance<IWebEngine>(this, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance<IRecognitionEngine>(this, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance(_exceptionLog, new ContainerControlledLifetimeManager());

            // Every view is compiled here, before the web server opens, so requests render
            // templates that are already compiled.
            var razorEngineService = RazorEngineService.Create(config);
            CompileEngineTemplates(razorEngineService);
            _unityContainer.RegisterInstance(razorEngineService, new ContainerControlledLifetimeManager());
            // Blocks until the server has opened. Any fault other than the one StartHttpApi
            // tolerates surfaces here as an AggregateException and aborts construction.
            StartHttpApi().Wait();
            _diagnosticsLog.LogMessage(Components.Service, Levels.Information, StringResources.logSrvStarted);
        }

        /// <summary>
        /// Runs Stop from the finalizer for an Engine that was never stopped explicitly, such as
        /// one whose constructor failed; an error is logged, as it would end the process here.
        /// </summary>
        ~Engine()
        {
            try
            {
                Stop();
            }
            catch (Exception exception)
            {
                _exceptionLog.LogException(exception);
            }
        }

        /// <summary>
        /// First sets the culture used for StringResources lookups from the configured language,
        /// then compiles each view under its file name with the type of its model; the names given
        /// here are the keys the templates are later found by.
        /// </summary>
        public void CompileEngineTemplates(IRazorEngineService razorEngineService)
        {
            StringResources.Culture = new CultureInfo(_configuration.Language);
            razorEngineService.Compile("Layout.cshtml", typeof(ViewModel));

            razorEngineService.Compile("Cameras.cshtml", typeof(CamerasViewModel));
            razorEngineService.Compile("Camera.cshtml", typeof(CameraViewModel));
            razorEngineService.Compile("CameraList.cshtml", typeof(CameraListViewModel));
            razorEngineService.Compile("Server.cshtml", typeof(ServerViewModel));
            razorEngineService.Compile("ServerList.cshtml", typeof(ServersViewModel));
            razorEngineService.Compile("Diagnostics.cshtml", typeof(DiagnosticsViewModel));
            razorEngineService.Compile("ActivationIntroduction.cshtml", typeof(ActivationIntroductionViewModel));
            razorEngineService.Compile("Index.cshtml", typeof(IndexViewModel));
            razorEngineService.Compile("Servers.cshtml", typeof(ServersViewModel));
            razorEngineService.Compile("Service.cshtml", typeof(ServiceViewModel));
            razorEngineService.Compile("Subjects.cshtml", typeof(SubjectsViewModel));
            razorEngineService.Compile("Subject.cshtml", typeof(SubjectViewModel));
            razorEngineService.Compile("LiveView.cshtml", typeof(LiveViewViewModel));
            razorEngineService.Compile("TrialActivation.cshtml", typeof(TrialActivationViewModel));
            razorEngineService.Compile("OnlineActivation.cshtml", typeof(OnlineActivationViewModel));
            razorEngineService.Compile("OfflineActivation.cshtml", typeof(OfflineActivationViewModel));
            razorEngineService.Compile("TagList.cshtml", typeof(TagListViewModel));
        }

        /// <summary>
        /// Releases each name separately, so one failure does not stop the rest. Failures are
        /// logged and the list is emptied in every case, which resets the count that
        /// ObtainEngineComponents compares.
        /// </summary>
        public void ReleaseEngineComponents(List<string> componentsToRelease)
        {
            foreach (var component in componentsToRelease)
            {
                try
                {
                    NLicense.ReleaseComponents(component);
                }
                catch(Exception e)
                {
                    _exceptionLog.LogException(e);
                }
            }
            componentsToRelease.Clear();
        }

        /// <summary>
        /// Returns true only when every component required for the configured license type was
        /// obtained. LicenseType None returns false at once; every other false return leaves
        /// _licenseStatus set to the reason.
        /// </summary>
        public bool ObtainEngineComponents()
        {
            if (_configuration.LicenseType != LicenseType.None)
            {
                RijandelEncryption decryptor = new RijandelEncryption(256);
                // Non-empty license data is decrypted. A non-empty result marks an offline
                // license, and an offline license changes a trial type in the configuration into
                // the matching full type.
                string decryptedLicenseFile = _configuration.LicenseData.Length == 0 ? "" : decryptor.Decrypt(_configuration.LicenseData);
                bool offlineActivation = decryptedLicenseFile.Length != 0;

                if (offlineActivation)
                {
                    if (_configuration.LicenseType == LicenseType.BasicTrial)
                    {
                        _configuration.LicenseType = LicenseType.Basic;
                    }
                    else if (_configuration.LicenseType == LicenseType.AdvancedTrial)
                    {
                        _configuration.LicenseType = LicenseType.Advanced;
                    }
                }
                else if (_configuration.LicenseType == LicenseType.BasicTrial || _configuration.LicenseType == LicenseType.AdvancedTrial)
                {
                    if (_configuration.LicenseType == LicenseType.AdvancedTrial)
                    {
                        var builder = new StringBuilder(_configuration.TrialActivationId);
                        // The value derived from the stored activation id must equal the stored
                        // request id; otherwise the trial is treated as corrupted.
                        string trialActivationRequestId = Native.NativeFunctionTwo(builder, builder.Length);
                        if (trialActivationRequestId != _configuration.TrialActivationRequestId)
                        {
                            _diagnosticsLog.LogMessage(Components.Service, Levels.Error, StringResources.logLcsActivationIdCorrupted);
                            _exceptionLog.LogDebugMessage("the trial activation id is corrupted, please contact support for a new one if the trial period has not yet expired");
                            _licenseStatus = LicenseStatus.Corrupted;
                            return false;
                        }
                    }
                    // The timestamp must hold exactly two parseable dates separated by '|', start
                    // first and end second; anything else, such as a single date, marks the trial
                    // as corrupted.
                    string[] parts = _configuration.ActivationTimeStamp.Split('|');
                    DateTime start, end;
                    if (parts.Length != 2 || !DateTime.TryParse(parts[0], out start) || !DateTime.TryParse(parts[1], out end))
                    {
                        _diagnosticsLog.LogMessage(Components.Service, Levels.Error, StringResources.logLcsTrialCorrupted);
                        _exceptionLog.LogDebugMessage("the trial activation data is corrupted, please contact support");
                        _licenseStatus = LicenseStatus.Corrupted;
                        return false;
                    }
                    DateTime now = DateTime.UtcNow;
                    // The window includes both of its ends. Days left is truncated: if the end is
                    // 2 days and 20 hours away, the log reports 2.
                    if (now >= start && now <= end)
                    {
                        int daysLeft = end.Subtract(now).Days;
                        _diagnosticsLog.LogMessage(Components.Service, Levels.Information, string.Format(StringResources.logLcsTrialWillExpireWarning, daysLeft));
                        _exceptionLog.LogDebugMessage(string.Format("the trial period will expire in {0} days", daysLeft));
                    }
                    else
                    {
                        _diagnosticsLog.LogMessage(Components.Service, Levels.Error, StringResources.logLcsTrialExpired);
                        _exceptionLog.LogDebugMessage("the trial period has expired");
                        _licenseStatus = LicenseStatus.Expired;
                        return false;
                    }
                }

                try
                {
                    // The service status is read only once; later decisions use this snapshot even
                    // after the service has been stopped below.
                    NLicensingServiceStatus serviceStatus = NLicensingService.GetStatus();
                    string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string licenseFilePath = Path.Combine(directory, "pgd.conf");
                    // The license file sits next to the assembly, and whether it exists decides if
                    // it must be replaced or removed.
                    bool removeCurrentLicenseFileIfExists = File.Exists(licenseFilePath);
                    // A file on disk with no offline license means an earlier offline activation
                    // is being undone.
                    bool offlineDeactivation = decryptedLicenseFile.Length == 0 && removeCurrentLicenseFileIfExists;

                    bool trial = _configuration.LicenseType == LicenseType.BasicTrial || _configuration.LicenseType == LicenseType.AdvancedTrial;
                    bool isLicensingServiceTrial = true;
                    try
                    {
                        // A reinstall is needed when the service is not installed or when its
                        // trial mode differs from the configured one. If the check throws, the
                        // default of true forces a reinstall.
                        isLicensingServiceTrial = serviceStatus == NLicensingServiceStatus.ssNotInstalled || (trial != NLicensingService.IsTrial());
                    }
                    catch(Exception e)
                    {
                        _exceptionLog.LogException(e);
                    }
                    
                    // A file is written only for an offline license, and only when the service is
                    // being reinstalled, when no file exists, or when the file's contents differ
                    // from the decrypted license.
                    bool generateOfflineLicenseFile = decryptedLicenseFile.Length != 0 && (isLicensingServiceTrial ||
                        !removeCurrentLicenseFileIfExists || File.ReadAllText(licenseFilePath) != decryptedLicenseFile);
                    bool startLicensingService = serviceStatus != NLicensingServiceStatus.ssRunning;

                    // An installed service is stopped before it is uninstalled or its license file
                    // changes. The code polls once a second until the service reports stopped,
                    // then marks it to be started again.
                    if (serviceStatus != NLicensingServiceStatus.ssNotInstalled)
                    {
                        if (isLicensingServiceTrial || generateOfflineLicenseFile || offlineDeactivation)
                        {
                            NLicensingService.Stop();
                            while (NLicensingService.GetStatus() != NLicensingServiceStatus.ssStopped)
                            {
                                Thread.Sleep(1000);
                            }
                            startLicensingService = true;
                        }
                    }

                    if (isLicensingServiceTrial && serviceStatus != NLicensingServiceStatus.ssNotInstalled)
                    {
                        NLicensingService.Uninstall();
                    }
                        
                    // The configured type picks the trial or the full service binary, which must
                    // exist next to the assembly; otherwise licensing cannot go on and the method
                    // returns false.
                    if (isLicensingServiceTrial)
                    {
                        string path = Path.Combine(directory, trial ? "pg_trial.exe" : "pg.exe");
                        if (File.Exists(path))
                        {
                            NLicensingService.Install(Path.Combine(new string[] { path }));
                        }
                        else
                        {
                            _exceptionLog.LogDebugMessage("the activation service binary " + path + " does not exist");
                            _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, StringResources.logLcsServiceMissing);
                            _licenseStatus = LicenseStatus.CouldNotBeObtained;
                            return false;
                        }
                    }

                    if (generateOfflineLicenseFile)
                    {
                        File.WriteAllText(licenseFilePath, decryptedLicenseFile);
                    }
                    else if (removeCurrentLicenseFileIfExists)
                    {
                        File.Delete(licenseFilePath);
                    }

                    // Failures while starting the service are only logged; the component requests
                    // below then report whether licensing worked.
                    if (startLicensingService)
                    {
                        try
                        {
                            NLicensingService.Start();
                            while (NLicensingService.GetStatus() != NLicensingServiceStatus.ssRunning)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        catch(Exception e)
                        {
                            _exceptionLog.LogException(e);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any other failure while preparing the service ends the attempt with
                    // CouldNotBeObtained.
                    _licenseStatus = LicenseStatus.CouldNotBeObtained;
                    _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, string.Format(StringResources.logLcsInternalError, exception.Message));
                    _exceptionLog.LogDebugMessage(string.Format("could not activate face recognition engine due to an internal error: {0}", exception.Message));
                    _exceptionLog.LogException(exception);
                    return false;
                }

                // Each required component is requested separately. Every failure is logged under a
                // readable name and the loop goes on, so a single pass reports every missing
                // component.
                string[] requiredComponents = LicenseInfo.GetRequiredComponents(_configuration.LicenseType);
                long triesLeft = 0;
                bool retryObtain = false;
                do
                {
                    try
                    {
                        foreach (string component in requiredComponents)
                        {
                            if (!NLicense.ObtainComponents("/local", "5000", component))
                            {
                                string name = "";
                                if (component == "Biometrics.FaceMatching")
                                {
                                    name = StringResources.componentMatcher;
                                }
                                else if (component == "Biometrics.FaceMatchingFast")
                                {
                                    name = StringResources.componentAdvancedMatcher;
                                }
                                else if (component == "Biometrics.FaceDetection")
                                {
                                    name = StringResources.componentDetector;
                                }
                                else if (component == "Biometrics.FaceDetectionFast")
                                {
                                    name = StringResources.componentAdvancedDetector;
                                }
                                else if (component == "Biometrics.FaceExtraction")
                                {
                                    name = StringResources.componentExtractor;
                                }
                                else
                                {
                                    // Any component name not matched above is reported as the
                                    // advanced extractor.
                                    name = StringResources.componentAdvancedExtractor;
                                }
                                string error = string.Format(StringResources.logLcsObtainError, name);
                                _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, error);
                                _exceptionLog.LogDebugMessage(string.Format("could not obtain license for the face recognition engine {0} component", component));
                            }
                            else
                            {
                                _obtainedComponents.Add(component);
                            }
                        }

                        // Success needs every component: if three are required and two are
                        // obtained, those two are released and the method returns false.
                        if (_obtainedComponents.Count == requiredComponents.Length)
                        {
                            _licenseStatus = LicenseStatus.Ok;
                            _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Information, StringResources.logLcsObtained);
                            _exceptionLog.LogDebugMessage("face recognition engine component licenses obtained");
                            return true;
                        }
                        else
                        {
                            _licenseStatus = LicenseStatus.CouldNotBeObtained;
                            _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, StringResources.logLcsPartiallyObtained);
                            _exceptionLog.LogDebugMessage("could not obtain some of the required face recognition engine component licenses");
                            ReleaseEngineComponents(_obtainedComponents);
                            return false;
                        }
                    }
                    catch (IOException exception)
                    {
                        // IO errors are retried with growing pauses. The first three failures
                        // sleep 1, 2 and 3 seconds, and the fourth gives up, so there are at most
                        // four attempts.
                        if (triesLeft++ < 3)
                        {
                            _exceptionLog.LogDebugMessage("IO error occurred while obtaining component licenses, retrying");
                            Thread.Sleep((int)(triesLeft * 1000));
                            retryObtain = true;
                        }
                        else
                        {
                            _licenseStatus = LicenseStatus.CouldNotBeObtained;
                            _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, StringResources.logLcsNotObtained + exception.Message);
                            _exceptionLog.LogDebugMessage(string.Format("could not obtain face recognition engine component licenses: {0}", exception.Message));
                            _exceptionLog.LogException(exception);
                            retryObtain = false;
                        }
                        // Components from the failed pass are released so that the next pass
                        // counts from zero.
                        ReleaseEngineComponents(_obtainedComponents);
                        continue; 
                    }
                    catch (Exception exception)
                    {
                        // Any other exception sets CouldNotBeObtained, is logged, and releases the
                        // components obtained so far before the loop condition is checked.
                        _licenseStatus = LicenseStatus.CouldNotBeObtained;
                        _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, StringResources.logLcsNotObtained + exception.Message);
                        _exceptionLog.LogDebugMessage(string.Format("could not obtain face recognition engine component licenses: {0}", exception.Message));
                        _exceptionLog.LogException(exception);
                        ReleaseEngineComponents(_obtainedComponents);
                        continue;
                    }
                } while (retryObtain);
            }
            // Reached with LicenseType None, or when the retry loop ends without returning.
            return false;
        }

        /// <summary>
        /// StartHttpApi reads the port and credentials from the configuration on every call, so the
        /// reopened server uses the current settings.
        /// </summary>
        public Task RestartWebEngine()
        {
            if (_httpSelfHostServer != null)
            {
                // Pauses before closing, then reopens with the current configuration once the
                // close has finished. The returned task ends when the new server has opened.
                Thread.Sleep(1000);
                return _httpSelfHostServer.CloseAsync().ContinueWith((continuation) => 
                {
                    return StartHttpApi();
                }).Unwrap();
            }
            return StartHttpApi();
        }

        public void DeactivateLicense()
        {
            // The engine is stopped, releasing its components, before the license files are
            // deactivated.
            StopRecognitionEngine();
            try
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var path = Path.Combine(directory, "id_gen.exe");
                var file1 = Path.Combine(directory, "one.lic");
                var file2 = Path.Combine(directory, "two.lic");
                // Both license files are deactivated through the same tool path and then deleted.
                // A failure at any step skips the remaining steps and leaves the license status
                // and license type unchanged.
                NLicense.DeactivateOnline(path, File.ReadAllText(file1));
                NLicense.DeactivateOnline(path, File.ReadAllText(file2));
                File.Delete(file1);
                File.Delete(file2);
                _licenseStatus = LicenseStatus.NoLicense;
                _configuration.LicenseType = LicenseType.None;
            }
            catch (Exception exception)
            {
                _exceptionLog.LogException(exception);
                _diagnosticsLog.LogMessage(Components.RecognitionEngine, Levels.Error, StringResources.logDeactivationFailed);
            }
            // The engine is stopped already; the restart also hands the new managers to the container.
            RestartRecognitionEngine();
        }

        /// <summary>
        /// Builds new managers and registers them again, because the container still holds the
        /// previous instances and controllers resolve them from it. With LicenseType None, as after
        /// a deactivation, the inactive frame processor is used.
        /// </summary>
        public void RestartRecognitionEngine()
        {
            StopRecognitionEngine();
            StartRecognitionEngine();
            _unityContainer.RegisterInstance<IFaceManager>(_faceManager, new ContainerControlledLifetimeManager());
            _unityContainer.RegisterInstance<IServerManager>(_serverManager, new ContainerControlledLifetimeManager());
        }

        public Task StartHttpApi()
        {
            // Listens on every interface at the configured port.
            var httpConfiguration = new HttpSelfHostConfiguration(new Uri(String.Format("http://0.0.0.0:{0}", _configuration.HttpPort)))
            {
                // Accepts request bodies of up to 104857600 bytes, which is 100 MiB.
                MaxReceivedMessageSize = 104857600,
                // Under Mono each waiting request holds a thread-pool thread; the default of 100
                // per processor exhausts the pool and the server stops answering.
                MaxConcurrentRequests = 4,
            };

            httpConfiguration.DependencyResolver = new DependencyResolver(_unityContainer);
            // Each path maps to a controller and an action, with Html/Index as the default for the
            // root; the catch-all route below sends any other path to the error controller's 404
            // action.
            httpConfiguration.Routes.MapHttpRoute(
                "API", "{controller}/{action}",
                new { controller = "Html", action = "Index" }
            );

            httpConfiguration.Routes.MapHttpRoute(
                "Error404", "{*url}",
                new { controller = "Error", action = "Handle404" }
            );
            httpConfiguration.Services.Replace(typeof(IHttpControllerSelector), new HttpNotFoundAwareDefaultHttpControllerSelector(httpConfiguration));
            httpConfiguration.Services.Replace(typeof(IHttpActionSelector), new HttpNotFoundAwareControllerActionSelector());

            // Authentication runs as a message handler before the actions run; the global
            // AuthorizeAttribute then rejects any request that was not given an authenticated
            // principal.
            httpConfiguration.MessageHandlers.Add(new AuthenticationHandler(_configuration.HttpUsername, _configuration.PlainHttpPassword, _exceptionLog));
            httpConfiguration.Filters.Add(new AuthorizeAttribute());
            httpConfiguration.Filters.Add(new ControllerExceptionFilter(_exceptionLog));

            _httpSelfHostServer = new HttpSelfHostServer(httpConfiguration);
            // Under Mono the open can fault with a NullReferenceException from a race in its channel
            // listener after the listener has opened; the server then answers as usual.
            return _httpSelfHostServer.OpenAsync().ContinueWith(open =>
            {
                // GetResult rethrows any other fault or a cancellation, so the returned task
                // faults as well.
                if (!(open.IsFaulted && open.Exception.InnerException is NullReferenceException))
                {
                    open.GetAwaiter().GetResult();
                }
            });
        }

        /// <summary>
        /// When licensing succeeds, the license type picks the basic or the advanced frame
        /// processor; otherwise the inactive frame processor is used.
        /// </summary>
        public void StartRecognitionEngine()
        {
            if (ObtainEngineComponents())
            {
                if (_configuration.LicenseType == LicenseType.Basic || _configuration.LicenseType == LicenseType.BasicTrial)
                {
                    _frameProcessorManager = new BasicFrameProcessorManager(_exceptionLog);
                }
                else if (_configuration.LicenseType == LicenseType.Advanced || _configuration.LicenseType == LicenseType.AdvancedTrial)
                {
                    _frameProcessorManager = new AdvancedFrameProcessorManager(_exceptionLog);
                }
            }
            else
            {
                _frameProcessorManager = new InactiveFrameProcessorManager();
            }
            // New managers are built on every call, and every configured server is added again; a
            // null server list leaves the manager empty.
            _serverManager = new ServerManager(_configuration, _diagnosticsLog, _frameArchiveManager, _frameProcessorManager, _exceptionLog, _databaseEngine, _clientKit);
            _faceManager = new FaceManager(_configuration, _serverManager, _exceptionLog);
            var configuredServers = _configuration.Servers;
            if (configuredServers != null)
            {
                foreach (var configuredServer in configuredServers)
                {
                    _serverManager.AddServer(configuredServer);
                }
            }
        }

        /// <summary>
        /// Stops the servers first and the frame processors next, then releases the licenses and
        /// stops the licensing service if it is running. Both fields are set to null, so a second
        /// call skips them.
        /// </summary>
        public void StopRecognitionEngine()
        {
            if (_serverManager != null)
            {
                _serverManager.Stop();
                _serverManager = null;
            }
            if (_frameProcessorManager != null)
            {
                _frameProcessorManager.Stop();
                _frameProcessorManager = null;
            }
            ReleaseEngineComponents(_obtainedComponents);
            if (NLicensingService.GetStatus() == NLicensingServiceStatus.ssRunning)
            {
                try
                {
                    NLicensingService.Stop();
                    while (NLicensingService.GetStatus() != NLicensingServiceStatus.ssStopped)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch (Exception e)
                {
                    _exceptionLog.LogException(e);
                }
            }
        }

        /// <summary>
        /// Closes the web server before tearing down the engine. An explicit Stop keeps the
        /// finalizer from running it again.
        /// </summary>
        public void Stop()
        {
            GC.SuppressFinalize(this);
            if (_httpSelfHostServer != null)
            {
                _httpSelfHostServer.CloseAsync().Wait();
                _httpSelfHostServer = null;
            }
            if (_unityContainer != null) 
            {
                _unityContainer.Dispose();
                _unityContainer = null;
            }
            StopRecognitionEngine();
            // The unknown subject id is saved and the configuration is written last, after the
            // engine has stopped.
            if (_configuration != null) 
            {
                _configuration.SaveUnknownSubjectId();
            }
            if (_diagnosticsLog != null) 
            {
                _diagnosticsLog.LogMessage(Components.Service, Levels.Information, StringResources.logSrvStopped);
            }
            _configuration.Save();
        }

        /// <summary>
        /// Reports the result of the last licensing attempt or deactivation.
        /// </summary>
        public LicenseStatus LicenseStatus 
        {
            get
            {
                return _licenseStatus;
            }
        }
    }
}

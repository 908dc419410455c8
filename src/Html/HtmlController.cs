using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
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
        private const uint MessagesPerPage = 50;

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

        /// <summary>
        /// Runs the compiled template "templateName.cshtml" on the model.
        /// </summary>
        private HttpResponseMessage View(string templateName, object model)
        {
            var response = new HttpResponseMessage();
            response.Content = new StringContent(_razorEngineService.Run(templateName + ".cshtml", model.GetType(), model));
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html") { CharSet = "utf-8" };
            return response;
        }

        private LicenseInfo GetLicenseInfo()
        {
            return new LicenseInfo(_configuration.LicenseType, _recognitionEngine.LicenseStatus);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web.Http;

namespace FaceRecognitionService.Html
{
    /// <summary>
    /// Licence pages: trial, online and offline activation, and deactivation from the introduction
    /// page. Every path that changes the licence restarts the recognition engine, which then checks
    /// the licence itself; the page shows the status it reached.
    /// </summary>
    public partial class HtmlController
    {
        private const int TrialPeriodDays = 30;

        [HttpGet]
        public HttpResponseMessage ActivationIntroduction()
        {
            return View("ActivationIntroduction", ActivationIntroductionViewModel.CreateViewModel(GetLicenseInfo()));
        }

        /// <summary>
        /// Deactivates the licence; the engine restarts and a failure is reported in Diagnostics,
        /// which is shown next.
        /// </summary>
        [HttpPost, ActionName("ActivationIntroduction")]
        public HttpResponseMessage DeactivateLicense()
        {
            _recognitionEngine.DeactivateLicense();
            return RedirectTo("Diagnostics");
        }

        [HttpGet]
        public HttpResponseMessage TrialActivation()
        {
            return View("TrialActivation", new TrialActivationViewModel(_configuration.TrialActivationRequestId, _configuration.TrialActivationId,
                ParseLicenseType(_configuration.LicenseType.ToString(), true).ToString(), GetLicenseInfo()));
        }

        /// <summary>
        /// The activation id is taken only when TrialActivationViewModel.Validate accepts it for this
        /// installation's request id; the trial then starts now.
        /// </summary>
        [HttpPost, ActionName("TrialActivation")]
        public async Task<HttpResponseMessage> ActivateTrial()
        {
            List<HttpContent> parts = await ReadMultipart();
            string trialActivationId = FormField(parts, "trialActivationId").Trim();
            LicenseType licenseType = ParseLicenseType(FormField(parts, "licenseType"), true);
            TrialActivationViewModel model = new TrialActivationViewModel(_configuration.TrialActivationRequestId, trialActivationId, licenseType.ToString(), GetLicenseInfo());
            if (model.Validate())
            {
                DateTime now = DateTime.UtcNow;
                _configuration.TrialActivationId = trialActivationId;
                _configuration.ActivationTimeStamp = now.ToString("s") + "|" + now.AddDays(TrialPeriodDays).ToString("s");
                _configuration.LicenseData = "";
                _configuration.LicenseType = licenseType;
                _configuration.Save();
                _recognitionEngine.RestartRecognitionEngine();
                model.SetLicenseInfo(GetLicenseInfo());
            }
            return View("TrialActivation", model);
        }

        [HttpGet]
        public HttpResponseMessage OnlineActivation()
        {
            return View("OnlineActivation", new OnlineActivationViewModel(_configuration.LicenseKey, ParseLicenseType(_configuration.LicenseType.ToString(), false).ToString(),
                OnlineActivationViewModelStatus.None, GetLicenseInfo()));
        }

        /// <summary>
        /// Stores the key and type without offline licence data and restarts the engine, which
        /// obtains the licence from the licensing service; anything but Ok is a Failure.
        /// </summary>
        [HttpPost, ActionName("OnlineActivation")]
        public async Task<HttpResponseMessage> ActivateOnline()
        {
            List<HttpContent> parts = await ReadMultipart();
            string licenseKey = FormField(parts, "licenseKey").Trim();
            LicenseType licenseType = ParseLicenseType(FormField(parts, "licenseType"), false);
            OnlineActivationViewModelStatus status = OnlineActivationViewModelStatus.Failure;
            if (licenseKey.Length != 0)
            {
                _configuration.LicenseKey = licenseKey;
                _configuration.LicenseData = "";
                _configuration.LicenseType = licenseType;
                _configuration.Save();
                _recognitionEngine.RestartRecognitionEngine();
                if (_recognitionEngine.LicenseStatus == LicenseStatus.Ok)
                {
                    status = OnlineActivationViewModelStatus.Success;
                }
            }
            return View("OnlineActivation", new OnlineActivationViewModel(licenseKey, licenseType.ToString(), status, GetLicenseInfo()));
        }

        [HttpGet]
        public HttpResponseMessage OfflineActivation()
        {
            return View("OfflineActivation", new OfflineActivationViewModel(_configuration.LicenseKey, ParseLicenseType(_configuration.LicenseType.ToString(), false).ToString(),
                OfflineActivationViewModelStatus.None, GetLicenseInfo()));
        }

        /// <summary>
        /// "download" stores the key and returns the computer id file (JSON ComputerIdFile: key, type,
        /// this installation's request id). "upload" reads a licence file (JSON LicenseFile: key, type,
        /// licence data): it must be made for the stored key; its data is stored encrypted in
        /// LicenseData, which the restarted engine hands to the licensing service.
        /// </summary>
        [HttpPost, ActionName("OfflineActivation")]
        public async Task<HttpResponseMessage> ActivateOffline()
        {
            List<HttpContent> parts = await ReadMultipart();
            string licenseKey = FormField(parts, "licenseKey").Trim();
            LicenseType licenseType = ParseLicenseType(FormField(parts, "licenseType"), false);
            OfflineActivationViewModelStatus status = OfflineActivationViewModelStatus.InvalidLicenseKey;
            if (FormField(parts, "command") == "download")
            {
                if (licenseKey.Length != 0)
                {
                    _configuration.LicenseKey = licenseKey;
                    _configuration.Save();
                    MemoryStream stream = new MemoryStream();
                    new DataContractJsonSerializer(typeof(ComputerIdFile)).WriteObject(stream,
                        new ComputerIdFile() { Components = new string[] { licenseKey, licenseType.ToString(), _configuration.TrialActivationRequestId } });
                    HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(stream.ToArray()) };
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "ComputerId.json" };
                    return response;
                }
            }
            else
            {
                licenseKey = _configuration.LicenseKey;
                LicenseFile licenseFile = ReadLicenseFile(parts);
                if (licenseFile == null || licenseFile.Components == null || licenseFile.Components.Length != 3 || string.IsNullOrEmpty(licenseFile.Components[2])
                    || ParseLicenseType(licenseFile.Components[1], false).ToString() != licenseFile.Components[1])
                {
                    status = OfflineActivationViewModelStatus.InvalidLicenseFile;
                }
                else if (!string.IsNullOrEmpty(licenseFile.Components[0]) && licenseFile.Components[0] == licenseKey)
                {
                    licenseType = ParseLicenseType(licenseFile.Components[1], false);
                    _configuration.LicenseData = new RijandelEncryption(256).Encrypt(licenseFile.Components[2]);
                    _configuration.LicenseType = licenseType;
                    _configuration.Save();
                    _recognitionEngine.RestartRecognitionEngine();
                    status = OfflineActivationViewModelStatus.Success;
                }
            }
            return View("OfflineActivation", new OfflineActivationViewModel(licenseKey, licenseType.ToString(), status, GetLicenseInfo()));
        }

        /// <summary>
        /// The uploaded "licenseFile" as a LicenseFile, or null when it is missing or not one.
        /// </summary>
        private static LicenseFile ReadLicenseFile(List<HttpContent> parts)
        {
            HttpContent part = parts.Find(p => p.Headers.ContentDisposition.Name.Trim('"') == "licenseFile");
            try
            {
                return part == null ? null : (LicenseFile)new DataContractJsonSerializer(typeof(LicenseFile)).ReadObject(part.ReadAsStreamAsync().Result);
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The trial (trial true) or full licence type of that name; any other name gives Basic or
        /// BasicTrial.
        /// </summary>
        private static LicenseType ParseLicenseType(string name, bool trial)
        {
            LicenseType licenseType;
            if (!Enum.TryParse(name, out licenseType) || licenseType == LicenseType.None || LicenseInfo.IsTrialLicense(licenseType) != trial)
            {
                licenseType = trial ? LicenseType.BasicTrial : LicenseType.Basic;
            }
            return licenseType;
        }
    }
}

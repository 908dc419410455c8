namespace FaceRecognitionService
{
    /// <summary>
    /// Form model for offline activation: the licence key and type the computer id file is made
    /// for and the result of the last licence file upload.
    /// </summary>
    public class OfflineActivationViewModel : ViewModel
    {
        private string _licenseKey;
        private string _licenseTypeName;
        private OfflineActivationViewModelStatus _status;

        public OfflineActivationViewModel(string licenseKey, string licenseTypeName, OfflineActivationViewModelStatus status, LicenseInfo licenseInfo)
            : base("", licenseInfo)
        {
            _licenseKey = licenseKey;
            _licenseTypeName = licenseTypeName;
            _status = status;
        }

        public string LicenseKey { get { return _licenseKey; } }
        public string LicenseTypeName { get { return _licenseTypeName; } }
        public OfflineActivationViewModelStatus Status { get { return _status; } }
    }
}

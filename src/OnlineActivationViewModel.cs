namespace FaceRecognitionService
{
    /// <summary>
    /// Form model for online activation: the licence key and type entered and the result of the
    /// last attempt.
    /// </summary>
    public class OnlineActivationViewModel : ViewModel
    {
        private string _licenseKey;
        private string _licenseTypeName;
        private OnlineActivationViewModelStatus _status;

        public OnlineActivationViewModel(string licenseKey, string licenseTypeName, OnlineActivationViewModelStatus status, LicenseInfo licenseInfo)
            : base("", licenseInfo)
        {
            _licenseKey = licenseKey;
            _licenseTypeName = licenseTypeName;
            _status = status;
        }

        public string LicenseKey { get { return _licenseKey; } }
        public string LicenseTypeName { get { return _licenseTypeName; } }
        public OnlineActivationViewModelStatus Status { get { return _status; } }
    }
}

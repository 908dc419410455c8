/*
 * View models for the service's pages. The base ViewModel holds a section name and a LicenseInfo
 * and turns the license type and status into display text and flags. SubjectsViewModel adds the
 * paging values and a known-subject list, filtered by a search string when it is constructed.
 */
using System.Collections.Generic;
using Neurotec.Licensing;

namespace FaceRecognitionService
{

    public class ViewModel
    {
        private string _section;
        private LicenseInfo _licenseInfo;

        public ViewModel(string section, LicenseInfo licenseInfo)
        {
            _section = section;
            _licenseInfo = licenseInfo;
        }

        public string Section
        {
            get { return _section; }
        }

        /// <summary>
        /// None and the four known types map to string resources, and any other value gives an
        /// empty string.
        /// </summary>
        public string LicenseName
        {
            get
            {
                switch (_licenseInfo.LicenseType)
                {
                    case LicenseType.None:
                        return StringResources.licenseNone;
                    case LicenseType.Basic:
                        return StringResources.licenseBasic;
                    case LicenseType.BasicTrial:
                        return StringResources.licenseBasicTrial;
                    case LicenseType.Advanced:
                        return StringResources.licenseAdvanced;
                    case LicenseType.AdvancedTrial:
                        return StringResources.licenseAdvancedTrial;
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Replaces the license info, so every later property read reflects the new type and
        /// status.
        /// </summary>
        public void SetLicenseInfo(LicenseInfo licenseInfo)
        {
            _licenseInfo = licenseInfo;
        }

        public bool IsTrial
        {
            get
            {
                return _licenseInfo.LicenseType == LicenseType.BasicTrial ||
                        _licenseInfo.LicenseType == LicenseType.AdvancedTrial;
            }
        }

        public bool IsBasic
        {
            get
            {
                return _licenseInfo.LicenseType == LicenseType.BasicTrial ||
                        _licenseInfo.LicenseType == LicenseType.Basic;
            }
        }

        /// <summary>
        /// NoLicense counts as acceptable here, together with Ok.
        /// </summary>
        public bool IsLicenseOk
        {
            // The enum is written fully qualified because the LicenseStatus property of this class
            // hides the type name.
            get { return _licenseInfo.LicenseStatus == FaceRecognitionService.LicenseStatus.Ok || _licenseInfo.LicenseStatus == FaceRecognitionService.LicenseStatus.NoLicense; }
        }

        public bool HasLicense
        {
            get { return _licenseInfo.LicenseStatus == FaceRecognitionService.LicenseStatus.NoLicense ? false : true; }
        }

        /// <summary>
        /// NoLicense and Ok show only the license name. Expired and Corrupted format their resource
        /// with the name and contact details, and CouldNotBeObtained formats its resource with the
        /// name only. Any other status gives an empty string.
        /// </summary>
        public string LicenseStatus
        {
            get
            {
                switch (_licenseInfo.LicenseStatus)
                {
                    case FaceRecognitionService.LicenseStatus.NoLicense:
                    case FaceRecognitionService.LicenseStatus.Ok:
                        return LicenseName;
                    case FaceRecognitionService.LicenseStatus.Expired:
                        return string.Format(StringResources.licenseExpired, LicenseName, "sales@vendor.example", "Vendor");
                    case FaceRecognitionService.LicenseStatus.CouldNotBeObtained:
                        return string.Format(StringResources.licenseCouldNotBeObtained, LicenseName);
                    case FaceRecognitionService.LicenseStatus.Corrupted:
                        return string.Format(StringResources.licenseCorrupted, LicenseName, "support@vendor.example", "Vendor");
                    default:
                        return "";
                }
            }
        }
    }

    public class SubjectsViewModel : ViewModel
    {
        private IEngineConfiguration _engineConfiguration;
        private uint _page;
        private uint _rowsPerPage;
        private string _search;
        private List<KnownSubject> _knownSubjects;

        /// <summary>
        /// Page and rowsPerPage are only stored here; no paging is applied to the list.
        /// </summary>
        public SubjectsViewModel(IEngineConfiguration engineConfiguration, uint page, uint rowsPerPage, string search, LicenseInfo licenseInfo) : base("Subjects", licenseInfo)
        {
            _engineConfiguration = engineConfiguration;
            _page = page;
            _rowsPerPage = rowsPerPage;
            _search = search;
            _knownSubjects = _engineConfiguration.KnownSubjects;
            // Removes every subject whose Id does not contain the search text, compared
            // case-sensitively. A null or empty search keeps all subjects.
            if (!string.IsNullOrEmpty(search))
            {
                _knownSubjects.RemoveAll(knownSubject => knownSubject.Id.Contains(search) == false);
            }
        }

        public IEngineConfiguration EngineConfiguration
        {
            get { return _engineConfiguration; }
        }

        public uint Page
        {
            get { return _page; }
        }

        public uint RowsPerPage
        {
            get { return _rowsPerPage; }
        }

        public string Search
        {
            get { return _search; }
        }

        public List<KnownSubject> KnownSubjects
        {
            get { return _knownSubjects; }
        }

    }

}

/*
 * View model that passes only an empty string and the license info to ViewModel; CreateViewModel
 * only calls the constructor.
 */
using Neurotec.Licensing;

namespace FaceRecognitionService
{
	public class IndexViewModel : ViewModel
	{
		public IndexViewModel(LicenseInfo licenseInfo)
			: base("", licenseInfo)
		{

		}

		public static IndexViewModel CreateViewModel(LicenseInfo licenseInfo)
		{
			return new IndexViewModel(licenseInfo);
		}
	}
}

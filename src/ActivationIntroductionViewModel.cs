/*
 * View model that gives ViewModel an empty string and the license info and adds nothing else;
 * CreateViewModel only calls the constructor.
 */
using Neurotec.Licensing;

namespace FaceRecognitionService
{
	public class ActivationIntroductionViewModel : ViewModel
	{
		public ActivationIntroductionViewModel(LicenseInfo licenseInfo)
			: base("", licenseInfo)
		{

		}
		
		public static ActivationIntroductionViewModel CreateViewModel(LicenseInfo licenseInfo)
		{
			return new ActivationIntroductionViewModel(licenseInfo);
		}
	}
}

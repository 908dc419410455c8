/*
 * Holds the ids shown on the trial activation view and checks an entered activation id. Validate
 * passes the id through Native.NativeFunctionTwo and accepts it only if the result equals the
 * stored request id exactly. TrialActivationIdValid starts true, so no error shows before the
 * first check.
 */
using System.Text;
using Neurotec.Licensing;

namespace FaceRecognitionService
{
	public class TrialActivationViewModel : ViewModel
	{
		private string _trialActivationRequestId;
		private string _trialActivationId;
		private string _licenseTypeName;
		private bool _trialActivationIdValid = true;

		public TrialActivationViewModel(string trialActivationRequestId, string trialActivationId, string licenseTypeName, LicenseInfo licenseInfo)
			: base("", licenseInfo)
		{
			_trialActivationRequestId = trialActivationRequestId;
			_trialActivationId = trialActivationId;
			_licenseTypeName = licenseTypeName;
		}

		public bool Validate()
		{
			StringBuilder sb = new StringBuilder(_trialActivationId);
			string buffer = Native.NativeFunctionTwo(sb, sb.Length);

			// String equality here is ordinal and case-sensitive, so the returned string must
			// match the request id character for character.
			_trialActivationIdValid = _trialActivationRequestId == buffer;
			return _trialActivationIdValid;
		}

		public string TrialActivationRequestId
		{
			get
			{
				return _trialActivationRequestId;
			}
		}

		public bool TrialActivationIdValid
		{
			get
			{
				return _trialActivationIdValid;
			}
		}

		public string TrialActivationId
		{
			get
			{
				return _trialActivationId;
			}
		}

		public string LicenseTypeName
		{
			get
			{
				return _licenseTypeName;
			}
		}

	}
}

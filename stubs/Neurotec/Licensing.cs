// Stands in for the biometric SDK's licence server client (Neurotec.Licensing). There is no licence server here, so it
// always refuses: no component is obtained or activated, the licensing service reports it is not installed, and every
// request to install, start, stop or deactivate fails with an exception.
using System;

namespace Neurotec.Licensing
{
	public enum NLicensingServiceStatus { ssNotInstalled, ssStopped, ssRunning }

	public static class NLicensingService
	{
		public static NLicensingServiceStatus GetStatus() { return NLicensingServiceStatus.ssNotInstalled; }

		public static bool IsTrial() { throw Refused(); }

		public static void Install(string path) { throw Refused(); }

		public static void Uninstall() { throw Refused(); }

		public static void Start() { throw Refused(); }

		public static void Stop() { throw Refused(); }

		internal static Exception Refused() { return new InvalidOperationException("No licensing service is available."); }
	}

	public static class NLicense
	{
		public static bool ObtainComponents(string server, string port, string components) { return false; }

		/// <summary>Nothing is ever obtained, so there is nothing to release.</summary>
		public static void ReleaseComponents(string components) { }

		public static bool IsComponentActivated(string component) { return false; }

		public static void DeactivateOnline(string generatorPath, string licence) { throw NLicensingService.Refused(); }
	}
}

/*
 * Registers the program as a Windows service named FaceRecognitionService with the display name
 * set below, running as LocalSystem and starting automatically at boot. The RunInstaller attribute
 * lets installation tools find this class.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FaceRecognitionService
{
	[RunInstaller(true)]
	public class FaceRecognitionServiceInstaller : Installer
	{
		public FaceRecognitionServiceInstaller()
		{
			var processInstaller = new ServiceProcessInstaller();
			var serviceInstaller = new ServiceInstaller();

			processInstaller.Account = ServiceAccount.LocalSystem;
			serviceInstaller.DisplayName = "Ralsavel Face Recognition";
			serviceInstaller.StartType = ServiceStartMode.Automatic;
			serviceInstaller.ServiceName = "FaceRecognitionService";

			Installers.Add(processInstaller);
			Installers.Add(serviceInstaller);
		}
	}
}

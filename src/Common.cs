using System;
using System.IO;

namespace FaceRecognitionService
{
	/// <summary>
	/// Defines constants and methods that are used by both client applet and server service.
	/// </summary>
	public class Common
	{
		/// <summary>
		/// Gets path all to program data, which is usually C:\ProgramData\Ralsavel\Ralsavel Face Recognition.
		/// </summary>
		/// <returns>Path to program data</returns>
		public static string GetProgramDataPath()
		{
			// Creates the folder on first use, so callers can write into the returned path without
			// checking that it exists.
			string commonDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			commonDataPath = Path.Combine(commonDataPath, "Ralsavel");
			commonDataPath = Path.Combine(commonDataPath, "Ralsavel Face Recognition");

			if (!Directory.Exists(commonDataPath))
			{
				Directory.CreateDirectory(commonDataPath);
			}

			return commonDataPath;
		}

		/// <summary>
		/// Gets path of program installation directory, which is usually C:\Program Files\Ralsavel Face Recognition.
		/// </summary>
		/// <returns>Path where Ralsavel Face Recognition is installed</returns>
		public static string GetProgramFilesPath()
		{
			// Unlike GetProgramDataPath, this does not create the folder; it returns the path
			// whether or not it exists.
			string commonDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			commonDataPath = Path.Combine(commonDataPath, "Ralsavel Face Recognition");

			return commonDataPath;
		}
	}
}

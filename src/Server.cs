/*
 * Process entry point and Windows service host. With the single argument /CONSOLE it runs the
 * server in the console until a key is pressed. Otherwise it hands itself to the service control
 * manager, which calls OnStart and OnStop. StartServer prepares the logs and configuration, fills
 * in missing defaults, empties the uploads folder and then builds the Engine that does the work,
 * and StopServer stops that Engine.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;

namespace FaceRecognitionService
{
	class Server : ServiceBase
	{
		private Engine _engine;
		private ExceptionLog _exceptionLog;
		private Engine.Mode _mode;

		/// <summary>
		/// Initializes server.
		/// </summary>
		/// <param name="mode">Execution mode (service or console)</param>
		public Server(Engine.Mode mode)
		{
			_mode = mode;
		}

		/// <summary>
		/// Application entry point.
		/// </summary>
		/// <param name="args">Command line arguments.</param>
		[MTAThread]
		static void Main(string[] args)
		{
			// The match is exact and case-sensitive, so "/console" or any extra argument starts
			// service mode.
			if (args.Length == 1 && args[0] == "/CONSOLE")
			{
				var server = new Server(Engine.Mode.Console);
				Console.WriteLine("Running in console mode");
				Console.WriteLine("Settings: {0}", ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
				Console.WriteLine("Starting server");
				server.StartServer();
				Console.WriteLine("Server started");
				Console.ReadKey();
				Console.WriteLine("Stopping server");
				server.StopServer();
				Console.WriteLine("Server stopped");
			}
			else
			{
				Run(new Server(Engine.Mode.Service));
			}
		}

		/// <summary>
		/// Starts server.
		/// </summary>
		private void StartServer()
		{
			try
			{
				_exceptionLog = new ExceptionLog(false);
				try
				{
					DiagnosticsLog diagnosticsLog = new DiagnosticsLog();
					Configuration configuration = new Configuration(_exceptionLog);
					// This stays null if its constructor throws, and the Engine is then created
					// with null.
					FrameArchiveManager frameArchiveManager = null;
					// Failures in this preparation are only logged, so the Engine is still created
					// with whatever configuration was reached.
					try
					{
						if (configuration.FrameArchiveLocation.Length == 0)
						{
							configuration.FrameArchiveLocation = Path.Combine(Common.GetProgramDataPath(), "Frame Archive");
						}

						frameArchiveManager = new FrameArchiveManager(configuration, _exceptionLog);
						if (configuration.TrialActivationRequestId.Length == 0)
						{
							RandomNumberGenerator rng = RandomNumberGenerator.Create();
							byte[] buffer = new byte[8];
							rng.GetBytes(buffer);
							// Eight random bytes give 16 uppercase hex digits, and forcing the
							// last byte makes the id always end in "01".
							buffer[7] = 0x1;
							configuration.TrialActivationRequestId = string.Concat(Array.ConvertAll(buffer, x => x.ToString("X2")));
						}

						//Cleanup uploaded files leftovers from previous launch
						string uploadsFolderPath = Path.Combine(Common.GetProgramDataPath(), "Uploads");
						if (!Directory.Exists(uploadsFolderPath))
						{
							Directory.CreateDirectory(uploadsFolderPath);
						}
						else
						{
							DirectoryInfo dirInfo = new DirectoryInfo(uploadsFolderPath);
							// Only files directly in the folder are deleted; subfolders remain.
							foreach (FileInfo file in dirInfo.GetFiles())
							{
								file.Delete();
							}
						}
					}
					catch (Exception exception)
					{
						_exceptionLog.LogException(exception);
					}

					_engine = new Engine(configuration, diagnosticsLog, _exceptionLog, frameArchiveManager, _mode);
				}
				catch (Exception exception)
				{
					_exceptionLog.LogException(exception);
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Stops server.
		/// </summary>
		private void StopServer()
		{
			try
			{
				// _engine is null if StartServer failed before creating it. The resulting
				// exception is caught below and logged when a log exists.
				_engine.Stop();
			}
			catch (Exception exception)
			{
				if (_exceptionLog != null)
				{
					_exceptionLog.LogException(exception);
				}
			}
		}

		/// <summary>
		/// Called when service is started.
		/// </summary>
		/// <param name="args">Parameters passed to service at start.</param>
		protected override void OnStart(string[] args)
		{
			base.OnStart(args);
			StartServer();
		}

		/// <summary>
		/// Called when service is stopped.
		/// </summary>
		protected override void OnStop()
		{
			base.OnStop();
			StopServer();
		}
	}
}

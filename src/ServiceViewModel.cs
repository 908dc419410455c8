/*
 * Validates the service settings held in an IServiceConfiguration and exposes one flag per problem
 * for the view. Validate recomputes the flags from the configuration and probes the frame archive
 * folder on disk. It returns true when HasErrors finds no flag set. HasErrors only reads the
 * flags, so it reflects the last Validate or the constructor's all-false state.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using Neurotec.Licensing;

namespace FaceRecognitionService
{
	public class ServiceViewModel : ViewModel
	{
		private IServiceConfiguration _serviceConfiguration;

		public ServiceViewModel(IServiceConfiguration serviceConfiguration, LicenseInfo licenseInfo)
			: base("Service", licenseInfo)
		{
			_serviceConfiguration = serviceConfiguration;
			
			HttpUsernameEmpty = false;
			HttpUsernameIllegal = false;
			PlainHttpPasswordEmpty = false;
			PlainHttpPasswordIllegal = false;
			HttpPortEmpty = false;
			HttpPortZero = false;
			ODBCConnectionStringEmpty = false;
			FrameArchiveLocationEmpty = false;
			FrameArchiveLocationInvalid = false;
			FrameArchiveLocationLacksPermissions = false;
			FrameArchiveQuotaEmpty = false;
			FrameArchiveQuotaOutOfRange = false;
		}

		public bool Validate()
		{
			HttpUsernameEmpty = string.IsNullOrWhiteSpace(_serviceConfiguration.HttpUsername);
			PlainHttpPasswordEmpty = string.IsNullOrWhiteSpace(_serviceConfiguration.PlainHttpPassword);

			// Accepts one or more ASCII letters and digits only: "admin1" passes and "admin_1"
			// fails.
			Regex checkAlphanumeric = new Regex("^[a-zA-Z0-9]+$");

			// Both checks run only when both fields are filled; otherwise the two Illegal flags
			// keep their values from the previous call.
			if (!HttpUsernameEmpty && !PlainHttpPasswordEmpty)
			{
				HttpUsernameIllegal = !checkAlphanumeric.Match(_serviceConfiguration.HttpUsername).Success;
				PlainHttpPasswordIllegal = !checkAlphanumeric.Match(_serviceConfiguration.PlainHttpPassword).Success;
			}
			
			HttpPortEmpty = _serviceConfiguration.HttpPort == null;
			HttpPortZero = !HttpPortEmpty && _serviceConfiguration.HttpPort.Value == 0;

			ODBCConnectionStringEmpty = string.IsNullOrWhiteSpace(_serviceConfiguration.ODBCConnectionString);

			FrameArchiveLocationEmpty = string.IsNullOrWhiteSpace(_serviceConfiguration.FrameArchiveLocation);
			if (!FrameArchiveLocationEmpty)
			{
				// When the location is empty, this flag and the permission flag are not
				// recomputed.
				FrameArchiveLocationInvalid = !Directory.Exists(_serviceConfiguration.FrameArchiveLocation);

				if (!FrameArchiveLocationInvalid)
				{
					// Check, if service have permissions to save frames in specified directory. //
					try
					{
						// This is a write test. A randomly named subfolder is created and removed.
						// A file with a one-byte buffer is created beside it and deleted by
						// DeleteOnClose when disposed. A failure at either step sets the
						// permission flag.
						DirectoryInfo directory = Directory.CreateDirectory(Path.Combine(_serviceConfiguration.FrameArchiveLocation, Path.GetRandomFileName()));
						try
						{
							FileStream file = File.Create(
								Path.Combine(_serviceConfiguration.FrameArchiveLocation, Path.GetRandomFileName()),
								1, FileOptions.DeleteOnClose);
							file.Dispose();
						}
						catch (Exception)
						{
							// The subfolder is still removed below after a failed file creation.
							FrameArchiveLocationLacksPermissions = true;
						}
						directory.Delete();
					}
					catch (Exception)
					{
						// This flag is only ever set to true in Validate, so once set it stays set
						// for later calls on the same instance.
						FrameArchiveLocationLacksPermissions = true;
					}
				}
			}

			FrameArchiveQuotaEmpty = _serviceConfiguration.FrameArchiveQuota == null;
			// The bound is inclusive: 100 passes, 101 fails, and 0 is accepted.
			FrameArchiveQuotaOutOfRange = !FrameArchiveQuotaEmpty && _serviceConfiguration.FrameArchiveQuota.Value > 100;

			return !HasErrors();
		}

		public bool HasErrors()
		{
			return HttpUsernameEmpty
				|| HttpUsernameIllegal
				 || PlainHttpPasswordEmpty
				 || PlainHttpPasswordIllegal
				 || HttpPortEmpty
				 || HttpPortZero
				 || ODBCConnectionStringEmpty
				 || FrameArchiveLocationEmpty
				 || FrameArchiveLocationInvalid
				 || FrameArchiveLocationLacksPermissions
				 || FrameArchiveQuotaEmpty
				 || FrameArchiveQuotaOutOfRange;
		}

		public bool HttpUsernameEmpty
		{
			get;
			set;
		}

		public bool HttpUsernameIllegal
		{
			get;
			set;
		}

		public bool PlainHttpPasswordEmpty
		{
			get;
			set;
		}

		public bool PlainHttpPasswordIllegal
		{
			get;
			set;
		}

		public bool HttpPortEmpty
		{
			get;
			set;
		}

		public bool HttpPortZero
		{
			get;
			set;
		}

		public bool ODBCConnectionStringEmpty
		{
			get;
			set;
		}

		public bool FrameArchiveLocationEmpty
		{
			get;
			set;
		}

		public bool FrameArchiveLocationInvalid
		{
			get;
			set;
		}

		public bool FrameArchiveLocationLacksPermissions
		{
			get;
			set;
		}

		public bool FrameArchiveQuotaEmpty
		{
			get;
			set;
		}

		public bool FrameArchiveQuotaOutOfRange
		{
			get;
			set;
		}

		/// <summary>
		/// Neither Validate nor HasErrors reads or sets this flag.
		/// </summary>
		public bool WebEngineRestarted
		{
			get;
			set;
		}

		public IServiceConfiguration Configuration
		{
			get
			{
				return _serviceConfiguration;
			}
		}
	}
}

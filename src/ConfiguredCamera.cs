/*
 * Per-camera recognition settings that are saved through data-contract members and can be changed
 * at runtime. UpdateCameraConfiguration applies a full set of values under a lock on the instance
 * and bounds two of them by engine limits. It raises RecognitionSettingsChanged, still inside that
 * lock, when a setting that affects recognition changed. GenerateArchiveFrameNumber hands out
 * increasing frame numbers without that lock, and LastArchiveFrameNumber lets the counter be saved
 * and restored. The property setters write fields directly and bypass the lock, the bounds and the
 * event.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;

namespace FaceRecognitionService
{
	[DataContract]
	public class ConfiguredCamera : ICameraConfiguration
	{
		/// <summary>
		/// Raised with this camera as the argument, and its handlers run while the instance lock is
		/// held.
		/// </summary>
		public event RecognitionSettingsChangedHandler RecognitionSettingsChanged;

		private string _title;
		private string _guid;
		private bool _recognitionEnabled = true;
		private bool _detectUnknownPersons = true;
		private bool _saveRecognizedUnknownPersons = true;
		private uint _faceAbscenceTimeout = 30;
		private uint _minimumQualityLevel = 10;
		private uint _faceDeviationAngle = 15;
		private uint _matchingThreshold = 36;
		private uint _unknownPersonIdentificationDelay = 2000;
		private uint _minimumInterocularDistance = 70;
		/// <summary>
		/// This is the last number handed out. It is 0 until the first call, so the first generated
		/// frame number is 1.
		/// </summary>
		private long _lastArchiveFrameNumber;

		/// <summary>
		/// Default constructor for serialization
		/// </summary>
		public ConfiguredCamera()
		{

		}

		/// <summary>
		/// The event cannot fire here, since no handler can be attached before the constructor
		/// returns; the call only stores and bounds the values.
		/// </summary>
		public ConfiguredCamera(string guid, string title, bool recognitionEnabled, bool detectUnknownPersons, uint faceAbscenceTimeout, uint faceDeviationAngle, uint minimumQualityLevel, uint matchingThreshold, uint minimumInterocularDistance, uint unknownPersonIdentificationDelay, bool saveRecognizedUnknownPersons, uint engineFaceDeviationAngle, uint engineMinimumInterocularDistance)
		{
			_guid = guid;
			_title = title;
			//Apply settings.
			UpdateCameraConfiguration(recognitionEnabled, detectUnknownPersons, faceAbscenceTimeout, faceDeviationAngle, minimumQualityLevel, matchingThreshold, minimumInterocularDistance, unknownPersonIdentificationDelay, saveRecognizedUnknownPersons, engineFaceDeviationAngle, engineMinimumInterocularDistance);
		}

		/// <summary>
		/// Only changes to RecognitionEnabled, MinimumQualityLevel or MatchingThreshold raise
		/// RecognitionSettingsChanged; the other settings are stored without notice. The deviation
		/// angle is kept within the engine's and the interocular distance at least at the engine's.
		/// </summary>
		public void UpdateCameraConfiguration(bool recognitionEnabled, bool detectUnknownPersons, uint faceAbscenceTimeout, uint faceDeviationAngle, uint minimumQualityLevel, uint matchingThreshold, uint minimumInterocularDistance, uint unknownPersonIdentificationDelay, bool saveRecognizedUnknownPersons, uint engineFaceDeviationAngle, uint engineMinimumInterocularDistance)
		{
			// Locks the instance itself, so concurrent updates of the same camera are applied one
			// at a time; the property setters and GenerateArchiveFrameNumber do not take this
			// lock.
			lock (this)
			{
				bool recognitionSettingsChanged = false;
				if (_recognitionEnabled != recognitionEnabled)
				{
					_recognitionEnabled = recognitionEnabled;
					recognitionSettingsChanged = true;
				}

				_detectUnknownPersons = detectUnknownPersons;
				_saveRecognizedUnknownPersons = saveRecognizedUnknownPersons;
				_faceAbscenceTimeout = faceAbscenceTimeout;
				_unknownPersonIdentificationDelay = unknownPersonIdentificationDelay;
				// Example: a requested 50 with an engine minimum of 70 stores 70, while a
				// requested 90 stays 90.
				_minimumInterocularDistance = Math.Max(minimumInterocularDistance, engineMinimumInterocularDistance);
				// Example: a requested 20 with an engine limit of 15 stores 15, while a requested
				// 10 stays 10.
				_faceDeviationAngle = Math.Min(faceDeviationAngle, engineFaceDeviationAngle);

				if (_minimumQualityLevel != minimumQualityLevel)
				{
					_minimumQualityLevel = minimumQualityLevel;
					recognitionSettingsChanged = true;
				}

				if (_matchingThreshold != matchingThreshold)
				{
					_matchingThreshold = matchingThreshold;
					recognitionSettingsChanged = true;
				}

				if (recognitionSettingsChanged)
				{
					// The delegate is copied to a local. An unsubscribe on another thread between
					// the null check and the call then cannot leave a null delegate to invoke.
					RecognitionSettingsChangedHandler recognitionSettingsChangedHandler = RecognitionSettingsChanged;
					if (recognitionSettingsChangedHandler != null)
					{
						recognitionSettingsChangedHandler(this);
					}
				}
			}
		}

		public long GenerateArchiveFrameNumber()
		{
			// The increment is atomic, so concurrent callers never get the same number; it returns
			// the incremented value.
			return Interlocked.Increment(ref _lastArchiveFrameNumber);
		}

		#region Properties

		[DataMember]
		public string Guid
		{
			get
			{
				return _guid;
			}

			set
			{
				_guid = value;
			}
		}

		[DataMember]
		public string Title
		{
			get
			{
				return _title;
			}

			set
			{
				_title = value;
			}
		}

		[DataMember]
		public bool RecognitionEnabled
		{
			get
			{
				return _recognitionEnabled;
			}

			set
			{
				_recognitionEnabled = value;
			}
		}

		[DataMember]
		public bool DetectUnknownPersons
		{
			get
			{
				return _detectUnknownPersons;
			}

			set
			{
				_detectUnknownPersons = value;
			}
		}

		[DataMember]
		public uint MinimumQualityLevel
		{
			get
			{
				return _minimumQualityLevel;
			}

			set
			{
				_minimumQualityLevel = value;
			}
		}

		[DataMember]
		public bool SaveRecognizedUnknownPersons
		{
			get
			{
				return _saveRecognizedUnknownPersons;
			}

			set
			{
				_saveRecognizedUnknownPersons = value;
			}
		}

		[DataMember]
		public uint FaceAbscenceTimeout
		{
			get
			{
				return _faceAbscenceTimeout;
			}

			set
			{
				_faceAbscenceTimeout = value;
			}
		}

		[DataMember]
		public uint FaceDeviationAngle
		{
			get
			{
				return _faceDeviationAngle;
			}

			set
			{
				_faceDeviationAngle = value;
			}
		}

		[DataMember]
		public uint MatchingThreshold
		{
			get
			{
				return _matchingThreshold;
			}

			set
			{
				_matchingThreshold = value;
			}
		}

		[DataMember]
		public uint UnknownPersonIdentificationDelay
		{
			get
			{
				return _unknownPersonIdentificationDelay;
			}

			set
			{
				_unknownPersonIdentificationDelay = value;
			}
		}

		[DataMember]
		public uint MinimumInterocularDistance
		{
			get
			{
				return _minimumInterocularDistance;
			}

			set
			{
				_minimumInterocularDistance = value;
			}
		}

		/// <summary>
		/// It is serialized, so numbering continues from the saved value when the camera is
		/// restored instead of restarting at 1.
		/// </summary>
		[DataMember]
		public long LastArchiveFrameNumber
		{
			get
			{
				return _lastArchiveFrameNumber;
			}

			set
			{
				_lastArchiveFrameNumber = value;
			}
		}

		#endregion
	}
}

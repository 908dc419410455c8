/*
 * Runs face recognition for one camera. Samples arrive through OnSample and are queued for a
 * decoding thread, which hands decoded frames to the frame processor. Detected faces come back
 * through ProcessFace, which matches each one against an engine of enrolled known subjects and a
 * second engine of generated unknown persons. Matched subjects return as notification tasks that a
 * notification thread handles in sample-time order. That thread tracks faces over time by
 * position, sends external events and database records at once for known people and after a
 * configurable delay for unknown ones, and expires people absent longer than the absence timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using C5;
using Neurotec.Biometrics;
using Neurotec.Images;
using DVRClientKitModule;


namespace FaceRecognitionService
{
	public class ActiveCamera
	{
		#region Private fields

		private const int _maximumTaskCount = 100;  // Maximum number of enqueued notification tasks

		// For liveness detection
		private const uint _searchWindow = 1000; // Search window in ms
		private const uint _pixelsPerMsSquared = 9; // Face speed limitation in pixels per ms^2

		/// <summary>
		/// The engine discards faces turned more than this many degrees, so a camera's deviation
		/// angle is kept within it.
		/// </summary>
		public const uint EngineFaceDeviationAngle = 15;

		private ICkExternalEventSource _externalEventSource;
		private IEngineConfiguration _engineConfiguration;
		private ConfiguredCamera _configuredCamera;
		private ConfiguredServer _configuredServer;

		private long _running = 0;

		private DatabaseEngine _databaseEngine;

		private string _externalEventSourceGuid;

		private IFrameArchiveManager _frameArchiveManager;
		private IFrameProcessor _frameProcessor;

		private IExceptionLog _exceptionLog;


		/// <summary>
		/// Ordered by NotificationDeadline, with ties broken by the subject's Id so that tasks
		/// with the same deadline can coexist.
		/// </summary>
		private TreeSet<PendingNotificationTask> _pendingNotificationTasks = new TreeSet<PendingNotificationTask>(new PendingNotificationTaskComparer());

		/// <summary>
		/// Orders pending tasks first by deadline, so FindMin yields the next one to fall due.
		/// </summary>
		private class PendingNotificationTaskComparer : IComparer<PendingNotificationTask>
		{
			int IComparer<PendingNotificationTask>.Compare(PendingNotificationTask first, PendingNotificationTask second)
			{
				int dateCompare = first.NotificationDeadline.CompareTo(second.NotificationDeadline);
				if (dateCompare == 0)
					return first.Subject.Id.CompareTo(second.Subject.Id);
				else
					return dateCompare;
			}
		}

		/// <summary>
		/// Holds subjects that have already been reported, so RemoveExpiredSubjects can pop the
		/// earliest expiration first. A subject's ExpirationTime is its sort key, so it must be
		/// removed before that time changes and re-added afterwards.
		/// </summary>
		private TreeSet<DetectedSubject> _notifiedSubjects = new TreeSet<DetectedSubject>(new DetectedSubjectComparer());

		/// <summary>
		/// The tie on Id lets two subjects with the same expiration time both stay in the set
		/// instead of counting as duplicates.
		/// </summary>
		private class DetectedSubjectComparer : IComparer<DetectedSubject>
		{
			int IComparer<DetectedSubject>.Compare(DetectedSubject first, DetectedSubject second)
			{
				int dateCompare = first.ExpirationTime.CompareTo(second.ExpirationTime);
				if (dateCompare == 0)
					return first.Id.CompareTo(second.Id);
				else
					return dateCompare;

			}
		}

		/// <summary>
		/// Pairs a detected subject with its own face track and, for an unknown person awaiting its
		/// delayed notification, the task that will report it. The constructor seeds the track with
		/// the face that created the entry.
		/// </summary>
		private class SubjectEntry
		{
			public SubjectEntry(DetectedSubject detectedSubject, System.DateTime identificationTime, Rectangle rectangle, PendingNotificationTask pendingNotificationTask = null)
			{
				_pendingNotificationTask = pendingNotificationTask;
				_detectedSubject = detectedSubject;
				_faceTracker = new FaceTracker();

				_faceTracker.AddFace(identificationTime, rectangle);
			}

			public PendingNotificationTask PendingNotificationTask
			{
				get
				{
					return _pendingNotificationTask;
				}
				set
				{
					_pendingNotificationTask = value;
				}
			}

			public DetectedSubject DetectedSubject
			{
				get
				{
					return _detectedSubject;
				}
			}

			public FaceTracker FaceTracker
			{
				get
				{
					return _faceTracker;
				}
			}

			private PendingNotificationTask _pendingNotificationTask;
			private DetectedSubject _detectedSubject;
			private FaceTracker _faceTracker;
		}

		/// <summary>
		/// Keyed by subject Id. The two dictionaries also serve as their own locks; where both are
		/// taken, known is locked before unknown.
		/// </summary>
		private HashDictionary<String, SubjectEntry> _detectedKnownSubjects = new HashDictionary<String, SubjectEntry>();
		private HashDictionary<String, SubjectEntry> _detectedUnknownSubjects = new HashDictionary<String, SubjectEntry>();

		/// <summary>
		/// Holds only the generated unknown persons, so a person seen again is matched back to the
		/// same generated Id instead of being enrolled twice.
		/// </summary>
		private NBiometricEngine _unknownSubjectBiometricEngine = new NBiometricEngine();
		private NBiometricEngine _knownSubjectBiometricEngine = new NBiometricEngine();

		/// <summary>
		/// Guarded by _sampleListLock; OnSample fills it and the decoding thread empties it.
		/// </summary>
		private Queue<ICkSample> _sampleQueue = new Queue<ICkSample>();
		private object _sampleListLock = new object();

		private AutoResetEvent _newSampleEvent = new AutoResetEvent(false);
		private ManualResetEvent _terminationEvent = new ManualResetEvent(false);

		private Thread _decodingThread;
		private Thread _notificationThread;

		private ICkMediaDevice _mediaDevice;
		private Boolean _streaming = false;

		private FaceTracker _unknownFaceTracker = new FaceTracker();
		private FaceTracker _knownFaceTracker = new FaceTracker();

		private AutoResetEvent _newNotificationTaskEvent = new AutoResetEvent(false);
		private ConcurrentQueue<NotificationTask> _notificationTaskQueue = new ConcurrentQueue<NotificationTask>();

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer,
		   uint NumberOfBytesToWrite, out int lpNumberOfBytesWritten,
		   IntPtr lpOverlapped);


		/// <summary>
		/// Once the frame processor rejects a frame this becomes true, and from then on the
		/// decoding thread drops frames instead of passing them on.
		/// </summary>
		public volatile bool _frameQuotaExceeded = false;

		/// <summary>
		/// Maps a subject Id to a tag Guid, which Notify uses to choose a row format and an extra
		/// target event.
		/// </summary>
		public ConcurrentDictionary<string, string> _subjectTags;

		#endregion

		#region Public Methods

		/// <summary>
		/// The queue is capped at _maximumTaskCount tasks. On false the task was not queued, so its
		/// subject and wrapper references stay with the caller. Accepted tasks are released by the
		/// notification thread, or by Stop if that thread has ended.
		/// </summary>
		public bool AddNotificationTask(NotificationTask notificationTask)
		{
			if (_notificationTaskQueue.Count < _maximumTaskCount)
			{
				_notificationTaskQueue.Enqueue(notificationTask);
				_newNotificationTaskEvent.Set();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Wakes on new tasks, on termination, or when the earliest pending unknown-person
		/// notification falls due. The timeout comes from ProcessPendingSubjects, and Timeout.Infinite
		/// means wait with no timeout.
		/// </summary>
		private void NotificationThreadProcedure()
		{
			Thread.CurrentThread.Name = "Notification Thread";
			Thread.CurrentThread.Priority = ThreadPriority.Highest;

			WaitHandle[] waitHandles = { _newNotificationTaskEvent, _terminationEvent };
			int timeout = Timeout.Infinite;

			while (true)
			{
				int waitResult = WaitHandle.WaitAny(waitHandles, timeout);
				if (waitResult == 0)
				{
					NotificationTask notificationTask;

					// Draining everything that is ready before processing lets tasks from parallel
					// producers be put back into frame order.
					List<NotificationTask> notificationTasks = new List<NotificationTask>();
					// Collect all queued tasks and sort them
					// by VideoSample.Time to perform processing in right order.
					while (_notificationTaskQueue.TryDequeue(out notificationTask))
					{
						notificationTasks.Add(notificationTask);
					}
					if (notificationTasks.Count > 0)
					{
						notificationTasks.Sort(NotificationTask.Compare);
						foreach (NotificationTask task in notificationTasks)
						{
							try
							{
								// Expiry is judged against the sample's own time and not the wall
								// clock, so the tracks stay consistent with the frames they came
								// from.
								RemoveExpiredSubjects(task._sampleWrapper.Sample.Time);

								using (NSubject subject = task._subject)
								{
									try
									{
										this.ProcessIdentifiedSubject(task._sampleWrapper, subject);
									}
									finally
									{
										// The face reference is released even when identification
										// throws, while the using block disposes the subject.
										task._faceWrapper.ReleaseReference();
									}
								}

								// Recomputed after each task, because processing may have added or
								// removed pending unknown-person notifications.
								timeout = ProcessPendingSubjects();

							}
							catch (Exception ex)
							{
								_exceptionLog.LogException(ex);
							}
						}

						notificationTasks.Clear();
					}
					else
					{
						// Reached when the event was set but another wake-up had already drained
						// the queue; the timeout is still refreshed.
						timeout = ProcessPendingSubjects();
					}
				}
				else if (waitResult == WaitHandle.WaitTimeout)
				{
					timeout = ProcessPendingSubjects();
				}
				else if (waitResult == 1/*termination event*/)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Applies the camera's settings to both engines alike, so known and unknown matching use
		/// the same thresholds. Also starts or stops the live view when RecognitionEnabled has
		/// changed, and is run again whenever the camera's recognition settings change.
		/// </summary>
		public void LoadDetectionSettings()
		{
			NBiometricEngine[] engines = { _knownSubjectBiometricEngine, _unknownSubjectBiometricEngine };


			foreach (NBiometricEngine engine in engines)
			{
				engine.SetProperty<bool>("Faces.FastDetection", false);
				engine.FacesMatchingSpeed = NMatchingSpeed.Low;
				engine.MatchingWithDetails = true;
				engine.FacesQualityThreshold = (byte)_configuredCamera.MinimumQualityLevel;
				engine.MatchingThreshold = (int)_configuredCamera.MatchingThreshold;
				// The engine's inter-ocular minimum is half the configured one, so the engine
				// keeps more faces than will pass. ValidateDetectedFace later applies the full
				// value, for example 40 configured gives 20 in the engine.
				engine.FacesMinimalInterOcularDistance = (int)_configuredCamera.MinimumInterocularDistance / 2;
				// Only the best match is needed, since ProcessIdentifiedSubject reads a single
				// matching result.
				engine.MatchingMaximalResultCount = 1;
				engine.FacesCreateThumbnailImage = true;
				engine.FacesThumbnailImageWidth = 64;
				engine.FacesTemplateSize = NTemplateSize.Medium;
				engine.FacesMaximalRoll = EngineFaceDeviationAngle; // Faces that have absolute roll value greater than FacesMaximalRoll when extracting features are discarded.
				engine.FacesMaximalYaw = EngineFaceDeviationAngle;
			}

			if (!_streaming && _configuredCamera.RecognitionEnabled)
			{
				_mediaDevice.StartLiveView();
				_streaming = true;
			}
			else if (_streaming && !_configuredCamera.RecognitionEnabled)
			{
				_mediaDevice.StopLiveView();
				_streaming = false;
			}
		}

		/// <summary>
		/// Stores its collaborators, starts the decoding and notification threads, initializes both
		/// engines, applies the detection settings and enrolls the configured known subjects.
		/// _running is set last, so Stop acts only on a fully built camera.
		/// </summary>
		public ActiveCamera(ICkMediaDevice mediaDevice, ConfiguredCamera configuredCamera, ConfiguredServer configuredServer, ICkExternalEventSource externalEventSource, IEngineConfiguration engineConfiguration, DatabaseEngine databaseEngine, IFrameArchiveManager frameArchiveManager, IFrameProcessor frameProcessor, IExceptionLog exceptionLog, ConcurrentDictionary<string, string> subjectTags)
		{
			this._mediaDevice = mediaDevice;
			this._configuredCamera = configuredCamera;
			this._configuredServer = configuredServer;
			this._externalEventSource = externalEventSource;
			this._externalEventSourceGuid = _externalEventSource.Guid;
			this._engineConfiguration = engineConfiguration;
			this._databaseEngine = databaseEngine;
			this._frameArchiveManager = frameArchiveManager;
			this._frameProcessor = frameProcessor;
			this._exceptionLog = exceptionLog;
			this._subjectTags = subjectTags;

			this._decodingThread = new Thread(DecodingThreadProcedure);
			this._decodingThread.Start();

			this._notificationThread = new Thread(NotificationThreadProcedure);
			this._notificationThread.Start();

			NBiometricEngine[] engines = { _knownSubjectBiometricEngine, _unknownSubjectBiometricEngine };

			foreach (NBiometricEngine engine in engines)
			{
				engine.MaximalThreadCount = Environment.ProcessorCount;
				engine.Initialize();
			}

			LoadDetectionSettings();

			if (_engineConfiguration.KnownSubjects != null)
			{
				// Each known subject becomes a single template that holds clones of the records
				// from all of its face entries, so any of its stored faces can produce a match
				// under its Id.
				foreach (var knownSubject in _engineConfiguration.KnownSubjects)
				{
					NSubject subject = new NSubject();
					NLTemplate template = new NLTemplate();
					foreach (var faceData in knownSubject.FaceEntries)
					{
						NLTemplate tmpTemplate = new NLTemplate(faceData.Template);
						foreach (var record in tmpTemplate.Records)
						{
							template.Records.Add((NLRecord)record.Clone());
						}
					}

					NTemplate facesTemplate = new NTemplate();
					facesTemplate.Faces = template;
					subject.SetTemplate(facesTemplate);
					subject.Id = knownSubject.Id.ToString();

					this.AddSubject(subject);
				}
			}

			// Later configuration changes go back through LoadDetectionSettings.
			_configuredCamera.RecognitionSettingsChanged += CameraConfigurationChanged;

			Interlocked.Exchange(ref _running, 1);
		}

		void CameraConfigurationChanged(object sender)
		{
			LoadDetectionSettings();
		}

		public String GetCameraGuid()
		{
			return _configuredCamera.Guid;
		}

		public Boolean AddSubject(NSubject subject)
		{
			return _knownSubjectBiometricEngine.Enroll(subject) == NBiometricStatus.Ok;
		}

		public Boolean RemoveSubject(String subjectId)
		{
			return _knownSubjectBiometricEngine.Delete(subjectId) == NBiometricStatus.Ok;
		}

		/// <summary>
		/// Get IDs of all subjects detected on this camera.
		/// </summary>
		/// <returns>Array of IDs.</returns>
		public DetectedSubject[] GetDetectedSubjects()
		{
			DetectedSubject[] detectedSubjects = null;
			SubjectEntry[] knownSubjectArray, unknownSubjectArray;
			lock (_detectedKnownSubjects)
			{
				lock (_detectedUnknownSubjects)
				{
					knownSubjectArray = _detectedKnownSubjects.Values.ToArray();
					unknownSubjectArray = _detectedUnknownSubjects.Values.ToArray();

					detectedSubjects = new DetectedSubject[knownSubjectArray.Length + unknownSubjectArray.Length];
					int index = 0;
					foreach (SubjectEntry entry in knownSubjectArray)
						detectedSubjects[index++] = entry.DetectedSubject.Clone();
					foreach (SubjectEntry entry in unknownSubjectArray)
						detectedSubjects[index++] = entry.DetectedSubject.Clone();

				}
			}

			return detectedSubjects;
		}

		/// <summary>
		/// Processes incoming media sample and passes it to decoding thread.
		/// </summary>
		/// <param name="sample">Incoming media sample. It is released after processing.</param>
		public void OnSample(ICkSample sample)
		{
			bool isKeyFrame = sample.IsKeyFrame;

			lock (_sampleListLock)
			{
				// A key frame can be decoded without the frames before it, so any backlog is
				// released and dropped. This keeps the decoder from falling behind the live
				// stream.
				if (isKeyFrame && _sampleQueue.Count > 0)
				{
					foreach (var sampleRaw in _sampleQueue)
					{
						if (Marshal.IsComObject(sampleRaw)) Marshal.ReleaseComObject(sampleRaw);
					}
					_sampleQueue.Clear();
				}
				_sampleQueue.Enqueue(sample);
			}
			_newSampleEvent.Set();
		}

		/// <summary>
		/// Checks if there are any tracked People that haven't been recognized for longer than specified time
		/// and removes them from tracking.
		/// </summary>
		/// <param name="identificationTime">Time of the face processing</param>
		public void RemoveExpiredSubjects(DateTime identificationTime)
		{
			//  Remove expired subjects and subjects with expared positions.
			DetectedSubject detectedSubject = null;

			// The subject lists are locked before the notified set, in the order that tracking uses.
			lock (_detectedKnownSubjects)
			lock (_detectedUnknownSubjects)
			lock (_notifiedSubjects)
			{
				while (_notifiedSubjects.Count > 0)
				{
					detectedSubject = _notifiedSubjects.FindMin();

					// The set is ordered by expiration, so the first subject not yet expired ends
					// the scan. For example, with a sample time of 12:00:10, subjects expiring at
					// 12:00:05 and 12:00:08 are removed, and the scan stops at one expiring at
					// 12:00:20.
					if (detectedSubject.ExpirationTime >= identificationTime)
					{
						break;
					}

					if (detectedSubject.Known)
					{
						lock (_detectedKnownSubjects)
						{
							_detectedKnownSubjects.Remove(detectedSubject.Id);
						}
					}
					else
					{
						lock (_detectedUnknownSubjects)
						{
							_detectedUnknownSubjects.Remove(detectedSubject.Id);
						}
						// An unknown person is also dropped from the unknown engine, so a later
						// face gets a new generated Id.
						_unknownSubjectBiometricEngine.Delete(detectedSubject.Id);
					}

					_notifiedSubjects.DeleteMin();
					// The thumbnail is destroyed only after the subject has left every collection
					// that refers to it.
					detectedSubject.DestroyThumbnail();
				}
			}
		}

		/// <summary>
		/// Sends every pending unknown-person notification whose deadline has passed. One that cannot
		/// be sent drops its person, as a known person is not tracked after a failed report, so a
		/// later face starts a new track. Returns the milliseconds until the next deadline, or
		/// Timeout.Infinite when none remain; this value becomes the notification thread's wait timeout.
		/// </summary>
		public int ProcessPendingSubjects()
		{
			lock (_pendingNotificationTasks)
			{
				DateTime now = DateTime.Now;

				PendingNotificationTask notificationTask = null;

				while (_pendingNotificationTasks.Count > 0)
				{
					notificationTask = _pendingNotificationTasks.FindMin();
					// Tasks are visited in deadline order. Every overdue one is sent, and the
					// first one still in the future ends the loop.
					if (notificationTask.NotificationDeadline < now)
					{
						if (Notify(notificationTask.Sample, notificationTask.Subject))
						{
							lock (_notifiedSubjects)
							{
								// Once notified, the subject is subject to expiry and counts as
								// reported.
								_notifiedSubjects.Add(notificationTask.Subject);
							}
							String id = notificationTask.Subject.Id;
							if (notificationTask.Subject.Known)
							{
								lock (_detectedKnownSubjects)
								{
									SubjectEntry entry;
									if (_detectedKnownSubjects.Find(ref id, out entry))
									{
										// Clearing the task reference tells RemoveUnknownPerson
										// that the sample wrapper has already been released here.
										entry.PendingNotificationTask = null;
									}
								}
							}
							else
							{
								lock (_detectedUnknownSubjects)
								{
									SubjectEntry entry;
									if (_detectedUnknownSubjects.Find(ref id, out entry))
									{
										entry.PendingNotificationTask = null;
									}
								}
							}
							_pendingNotificationTasks.DeleteMin();
							// This releases the sample reference that ProcessIdentifiedSubject
							// left open when it queued the task.
							notificationTask.SampleWrapper.ReleaseReference();
						}
						else
						{
							// RemoveUnknownPerson also takes the task out of the pending set, so
							// the loop moves on to the next task.
							RemoveUnknownPerson(notificationTask.Subject.Id);
						}
					}
					else
					{
						// The deadline is not in the past here, so Duration only guards the sign.
						// A deadline 250 ms ahead gives a 250 ms wait.
						return (int)notificationTask.NotificationDeadline.Subtract(now).Duration().TotalMilliseconds;
					}
				}

				return Timeout.Infinite;
			}
		}

		/// <summary>
		/// Updates the face tracks with one identified subject, which must have at least one face
		/// object. A known match is reported at once. An unknown match or a new unknown person gets
		/// a delayed notification, unless its face lies on a known person's recent track.
		/// releaseReference stays true unless a pending task keeps the sample wrapper for later
		/// use.
		/// </summary>
		public void ProcessIdentifiedSubject(VideoSampleWrapper sampleWrapper, NSubject subject)
		{
			DateTime time = sampleWrapper.Sample.Time;
			Boolean releaseReference = true;

			Rectangle templateRect = subject.Faces[0].Objects[0].BoundingRect;

			bool known;
			if (subject.MatchingResults.Count == 1)
			{
				String id = subject.MatchingResults[0].Id;

				// The "known" property was set by ProcessFace and tells which engine produced the
				// match.
				known = (bool)subject.GetProperty("known");
				if (known)
				{
					if (!FindAndUpdateExistingSubject(_detectedKnownSubjects, id, time, templateRect))
					{
						DetectedSubject detectedSubject = new DetectedSubject(
							id,
							known,
							time,
							time.AddSeconds(_configuredCamera.FaceAbscenceTimeout),
							subject.Faces[0].Objects[0].Thumbnail,
							subject.GetTemplateBuffer().ToArray());

                        // Finds unknown tracks that this known face plausibly continues. Those
                        // unknown persons are dropped, because they were this known person before
                        // recognition succeeded.
                        var unknownSubjectEntries = TrackSubject(_detectedUnknownSubjects, time, templateRect);
                        foreach (C5.KeyValuePair<DateTime, Tuple<SubjectEntry, UInt32>> oneSubject in unknownSubjectEntries)
                        {
                            DateTime candidateTime = oneSubject.Key;
                            // This is negative for earlier faces; the window and the bound are
                            // symmetric in time.
                            double timeDiff = (candidateTime - time).TotalMilliseconds;
                            // A candidate counts only within 1000 ms, and only if its tracker
                            // distance is below 9 times the squared time gap. At 100 ms the bound
                            // is 90000, and at 10 ms it is 900, so near-simultaneous faces must
                            // lie very close.
                            if ((Math.Abs(timeDiff) < _searchWindow) && (oneSubject.Value.Item2 < _pixelsPerMsSquared * timeDiff * timeDiff))
                            {
                                RemoveUnknownPerson(oneSubject.Value.Item1.DetectedSubject.Id);
                            }
                        }

                        if (Notify(sampleWrapper.Sample, detectedSubject))
                        {
                            lock (_detectedKnownSubjects)
                            {
                                _detectedKnownSubjects.Add(id, new SubjectEntry(detectedSubject, time, templateRect, null));
                                lock (_notifiedSubjects)
                                {
                                    _notifiedSubjects.Add(detectedSubject);
                                }
                            }
                        }
                        else
                        {
                            // On a failed notification the known person is not tracked, so the
                            // next matching face tries to report it again.
                            detectedSubject.DestroyThumbnail();
                        }
                    }
				}
				else
				{
					// An unknown match sitting on a known person's track is treated as that known
					// person, and the unknown identity is discarded.
					if (CheckIntersectionsWithKnownPersons(time, templateRect))
					{
						RemoveUnknownPerson(id);
					}
					else
					{
						if (!FindAndUpdateExistingSubject(_detectedUnknownSubjects, id, time, templateRect))
						{
							DetectedSubject detectedSubject = new DetectedSubject(
								id,
								known,
								time,
								time.AddSeconds(_configuredCamera.FaceAbscenceTimeout),
								subject.Faces[0].Objects[0].Thumbnail,
                                subject.GetTemplateBuffer().ToArray());

                            PendingNotificationTask notificationTask = new PendingNotificationTask(
                                detectedSubject,
                                sampleWrapper,
                                DateTime.Now.AddMilliseconds(_configuredCamera.UnknownPersonIdentificationDelay));

                            lock (_pendingNotificationTasks)
                            {
                                // Add fails if a task with the same deadline and Id already
                                // exists. The subject is then not tracked and its thumbnail is
                                // destroyed.
                                if (_pendingNotificationTasks.Add(notificationTask))
                                {
                                    releaseReference = false;

                                    lock (_detectedUnknownSubjects)
                                    {
                                        _detectedUnknownSubjects.Add(id, new SubjectEntry(detectedSubject, time, templateRect, notificationTask));
                                    }
                                }
                                else
                                    detectedSubject.DestroyThumbnail();
                            }
                        }
                    }
				}
			}
            else
            {
                //  No matches found by biometric engine
                bool intersects = CheckIntersectionsWithKnownPersons(time, rectangle: subject.Faces[0].Objects[0].BoundingRect);

                if (!intersects)
                {
                    lock (_detectedUnknownSubjects)
                    {
                        var unknownSubjectEntries = TrackSubject(_detectedUnknownSubjects, time, templateRect);
                        if (unknownSubjectEntries.Count > 0)
                        {
                            C5.KeyValuePair<DateTime, Tuple<SubjectEntry, UInt32>> oneSubject;
                            // Predecessor picks the latest face before this time; failing that,
                            // successor picks the earliest face after it. That entry's track is
                            // extended.
                            if (unknownSubjectEntries.TryPredecessor(time, out oneSubject) || unknownSubjectEntries.TrySuccessor(time, out oneSubject))
                            {
                                UpdateExistingSubject(oneSubject.Value.Item1, time, templateRect);
                            }
                        }
                        else  // Add new subject that hasn't been recognized only if there's no other entries nearby
                        {
                            // A new unknown person is enrolled with a generated Id so that later
                            // faces of the same person match it in the unknown engine.
                            subject.Id = GenerateUnknownPersonIdentifier();
                            DetectedSubject detectedSubject = new DetectedSubject(
                                subject.Id, 
                                false,
                                time,
                                time.AddSeconds(_configuredCamera.FaceAbscenceTimeout),
                                subject.Faces[0].Objects[0].Thumbnail,
                                subject.GetTemplateBuffer().ToArray());

                            if (_unknownSubjectBiometricEngine.Enroll(subject, true) == NBiometricStatus.Ok)
                            {
                                PendingNotificationTask notificationTask = new PendingNotificationTask(
                                    detectedSubject,
                                    sampleWrapper,
                                    DateTime.Now.AddMilliseconds(_configuredCamera.UnknownPersonIdentificationDelay));

                                lock (_pendingNotificationTasks)
                                {
                                    if (_pendingNotificationTasks.Add(notificationTask))
                                    {
                                        releaseReference = false;

                                        _detectedUnknownSubjects.Add(subject.Id, new SubjectEntry(detectedSubject, time, templateRect, notificationTask));
                                    }
                                }
                            }
                            else
                            {
                                detectedSubject.DestroyThumbnail();
                            }
                        }
                    }
                }
            }

			if (releaseReference)
				sampleWrapper.ReleaseReference();
		}

		/// <summary>
		/// Returns true when the face fits the track of a tracked known person within the time
		/// window and motion bound. The closest such person by tracker distance is chosen, and its
		/// expiration is pushed to the face time plus the absence timeout.
		/// </summary>
		private Boolean CheckIntersectionsWithKnownPersons(DateTime identificationTime, Rectangle rectangle)
		{
			lock (_detectedKnownSubjects)
			{
				var knownSubjectEntries = TrackSubject(_detectedKnownSubjects, identificationTime, rectangle);

				Tuple<SubjectEntry, UInt32> closest = null;

				foreach (C5.KeyValuePair<DateTime, Tuple<SubjectEntry, UInt32>> oneSubject in knownSubjectEntries)
				{
					DateTime time = oneSubject.Key;
					double timeDiff = (time - identificationTime).TotalMilliseconds;

					if ((Math.Abs(timeDiff) < _searchWindow) && (oneSubject.Value.Item2 < _pixelsPerMsSquared * timeDiff * timeDiff))
					{
						if ((closest == null) || (oneSubject.Value.Item2 < closest.Item2))
						{
							closest = oneSubject.Value;
						}
					}
				}

				if (closest != null)
				{
					DetectedSubject detectedSubject = closest.Item1.DetectedSubject;

					// An older face does not shorten the expiration of a person already seen
					// later.
					if (detectedSubject.LastMatchTime < identificationTime)
					{
						lock (_notifiedSubjects)
						{
							// Only reported subjects are in the set. The subject is re-added after
							// its expiration changes so that it keeps its sorted position.
							if (_notifiedSubjects.Remove(detectedSubject))
							{
								detectedSubject.ExpirationTime = identificationTime.AddSeconds(_configuredCamera.FaceAbscenceTimeout);
								_notifiedSubjects.Add(detectedSubject);
							}
						}
					}

					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Searches for faces in the specified NImage.
		/// </summary>
		/// <param name="image"></param>
		/// <returns>NFace object if any faces were found, or NULL.</returns>
		public NFace DetectFaces(NImage image)
		{
			return _knownSubjectBiometricEngine.DetectFaces(image);
		}

		/// <summary>
		/// Processes passed face according to the configuration of this camera.
		/// </summary>
		/// <param name="face"></param>
		/// <returns>An NSubject, containing passed face, if it matches at least one of the recognition criteria. Null, otherwise.</returns>
		public NSubject ProcessFace(NFace face)
		{
			NSubject subject = null;

			if (face.Owner != null)
			{
				subject = (NSubject)face.Owner;
			}
			else
			{
				subject = new NSubject();
				subject.Faces.Add(face);
			}

			NBiometricStatus status = _knownSubjectBiometricEngine.Identify(subject);

			// Without unknown-person detection, any face that does not match a known subject is
			// dropped.
			Boolean known = status == NBiometricStatus.Ok;
			Boolean discard = !known; // Discard subject if it is unknown

			if (status == NBiometricStatus.MatchNotFound && _configuredCamera.DetectUnknownPersons)
			{
				known = false;

				status = _unknownSubjectBiometricEngine.Identify(subject);

				// Against the unknown engine, both a match and no match are kept. No match means a
				// new unknown person, while any other status is an error and discards the subject.
				discard = !(status == NBiometricStatus.Ok || status == NBiometricStatus.MatchNotFound);
			}

			if (discard)
			{
				// When the face came with an owner, that owner subject is the one disposed here.
				subject.Dispose();
				subject = null;
			}
			else
			{
				subject.SetProperty("known", known);
			}

			return subject;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Thread procedure for decoding media samples
		/// </summary>
		private void DecodingThreadProcedure()
		{
			Thread.CurrentThread.Name = "DecodingThread";

			var decoder = new CCkVideoDecoder();

			WaitHandle[] waitHandles = { _newSampleEvent, _terminationEvent };

			while (WaitHandle.WaitAny(waitHandles, Timeout.Infinite) == 0)
			{
				ICkSample sample;
				lock (_sampleListLock)
				{
					if (_sampleQueue.Count() == 0)
						continue;

					sample = _sampleQueue.Dequeue();
				}

				if (sample != null)
				{
					CCkVideoSample videoSample = new CCkVideoSample();

					try
					{
						// A decode failure is swallowed, and the frame is still offered to the
						// frame processor below.
						decoder.Decode(CKMEDIATYPE.CKMEDIATYPE_YV12, sample, videoSample);
					}
					catch (Exception)
					{
					}

					if (Marshal.IsComObject(sample)) Marshal.ReleaseComObject(sample);

					if (!_frameQuotaExceeded)
						_frameQuotaExceeded = !_frameProcessor.OnFrame(this, videoSample);

					// A frame is released here only when it was not handed to the frame processor.
					if (_frameQuotaExceeded)
						if (Marshal.IsComObject(videoSample)) Marshal.ReleaseComObject(videoSample);
				}
			}
		}

		/// <summary>
		/// Used by Notify to encode the reported frame as JPEG for the archive.
		/// </summary>
		private CCkVideoDecoder _jpegEncoder = new CCkVideoDecoder();

		/// <summary>
		/// Sends the external event for a subject and, when a database is configured, records the
		/// detection and may archive the frame as JPEG. Returns false only if an exception escapes
		/// the event or database steps. A failure while saving the frame is logged, but the result
		/// is still true.
		/// </summary>
		private Boolean Notify(CCkVideoSample sample, DetectedSubject detectedSubject)
		{
			try
			{
				CCkExternalEvent dvrEvent = new CCkExternalEvent();
				dvrEvent.Time = detectedSubject.NotificationTime;
				dvrEvent.Target = _mediaDevice.GetIdentifier();
				dvrEvent.Event = "Person:" + detectedSubject.Id + "\nCamera:" + _configuredCamera.Title;

				String tagGuid = null;
				String subjectTagName = null;

				// The target events always include the recognition kind, and also the subject's
				// tag Guid when it has one.
				var targetEvents = new List<Object>();

				if (detectedSubject.Known)
				{
					targetEvents.Add("KnownRecognition");
				}
				else
				{
					targetEvents.Add("UnknownRecognition");
				}

				if (_subjectTags.TryGetValue(detectedSubject.Id, out tagGuid))
				{
					uint rowId;
					if (_configuredServer.FindRowFormatIdByTagGuid(tagGuid, out rowId))
					{
						dvrEvent.RowFormatIdentifier = (int)rowId;
					}

					// Subject's tag (if any) goes as the last cell
					Tag subjectTag = _engineConfiguration.FindTagByGuid(tagGuid);
					if (subjectTag != null)
						subjectTagName = subjectTag.Name;

					targetEvents.Add(tagGuid);
				}

				dvrEvent.TargetEvents = targetEvents.ToArray();

				_externalEventSource.OnExternalEvent(dvrEvent);

				if (Marshal.IsComObject(dvrEvent)) Marshal.ReleaseComObject(dvrEvent);

				if (_databaseEngine != null)
				{
					// Known people always have their frame saved; unknown ones only when the
					// camera is set to save them. The path step can turn saving off again, and the
					// database row then gets an empty file name.
					bool shouldSaveFrame = detectedSubject.Known || _configuredCamera.SaveRecognizedUnknownPersons;
					String archiveFrameFileName = "";
					if (shouldSaveFrame)
					{
						shouldSaveFrame = _frameArchiveManager.GenerateFramePath(detectedSubject.NotificationTime, ref archiveFrameFileName);
						if (shouldSaveFrame)
						{
							archiveFrameFileName = Path.Combine(archiveFrameFileName, _configuredCamera.Title + " " + _configuredCamera.GenerateArchiveFrameNumber() + ".jpg");
						}
					}

					_databaseEngine.AddDetectedSubject(
						detectedSubject.Id,
						_configuredCamera.Guid,
						_configuredCamera.Title,
						this._externalEventSourceGuid,
						detectedSubject.NotificationTime,
						detectedSubject.Template,
						archiveFrameFileName,
						tagGuid,
						_configuredServer.Guid,
						subjectTagName);

					if (shouldSaveFrame)
					{
						CCkVideoSample videoSample = new CCkVideoSample();

						try
						{
							_jpegEncoder.Encode(CKMEDIATYPE.CKMEDIATYPE_JPEG, sample, videoSample);

							using (var file = new FileStream(archiveFrameFileName, FileMode.Create, FileAccess.Write))
							{
								int size;
								// The encoded JPEG lives in native memory, so it is written
								// straight from its pointer through the file's handle. A failed
								// write becomes an exception from the last Win32 error.
								if (!WriteFile(file.SafeFileHandle.DangerousGetHandle(), videoSample.Data, videoSample.Size, out size, IntPtr.Zero))
									Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

								file.Close();
							}
						}
						catch (Exception ex)
						{
							_exceptionLog.LogException(ex);
						}

						if (Marshal.IsComObject(videoSample)) Marshal.ReleaseComObject(videoSample);
					}
				}

				return true;

			}
			catch (Exception ex)
			{
				_exceptionLog.LogException(ex);
				return false;
			}
		}

		/// <summary>
		/// Only the first call does any work. The termination event is set, both threads are
		/// joined, and any tasks still queued are disposed the same way the notification thread
		/// would have handled them.
		/// </summary>
		public void Stop()
		{
			if (Interlocked.CompareExchange(ref _running, 0, 1) == 1)
			{
				_mediaDevice.StopLiveView();

				_terminationEvent.Set();

				_decodingThread.Join();
				_notificationThread.Join();

				NotificationTask notificationTask;
				while (_notificationTaskQueue.TryDequeue(out notificationTask))
				{
					notificationTask._subject.Dispose();
					notificationTask._faceWrapper.ReleaseReference();
					notificationTask._sampleWrapper.ReleaseReference();
				}
			}
		}

		/// <summary>
		/// A collected camera that was never stopped still ends its threads and releases queued
		/// work.
		/// </summary>
		~ActiveCamera()
		{
			Stop();
		}


		public IFrameProcessor FrameProcessor
		{
			get { return _frameProcessor; }
		}

		public DVRClientKitModule.ICkMediaDevice MediaDevice
		{
			get { return _mediaDevice; }
		}

		/// <summary>
		/// Succeeds only when both eyes have an X inside the image width, and returns the
		/// rounded-down Euclidean distance between them. For example, eyes at (100,120) and
		/// (160,128) give the square root of 3664, which truncates to 60.
		/// </summary>
		private bool CalculateInterocularDistance(NLAttributes attributes, uint imageWidth, uint imageHeight, out uint interocularDistance)
		{
			interocularDistance = 0;


			bool leftInvalid = (attributes.LeftEyeCenter.X < 0) || (attributes.LeftEyeCenter.X >= imageWidth);
			bool rightInvalid = (attributes.RightEyeCenter.X < 0) || (attributes.RightEyeCenter.X >= imageWidth);


			if (!leftInvalid && !rightInvalid)
			{
				int dx = Math.Abs(attributes.RightEyeCenter.X - attributes.LeftEyeCenter.X);
				int dy = Math.Abs(attributes.RightEyeCenter.Y - attributes.LeftEyeCenter.Y);

				interocularDistance = (uint)Math.Sqrt(dx * dx + dy * dy);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Accepts a face only if its box lies strictly inside the image, its pitch, yaw and roll
		/// are each within the camera's deviation angle, and its eye distance reaches the
		/// configured minimum.
		/// </summary>
		public bool ValidateDetectedFace(NFace face, uint imageWidth, uint imageHeight)
		{
			using (NLAttributes attributes = face.Objects[0])
			{
                Rectangle box = face.Objects[0].BoundingRect;

				bool rectInvalid = (box.X < 0 || box.Y < 0 || box.X + box.Width >= imageWidth || box.Y + box.Height >= imageHeight);

				bool angleDeviationInvalid = (Math.Abs(attributes.Pitch) > _configuredCamera.FaceDeviationAngle) ||
									  (Math.Abs(attributes.Yaw) > _configuredCamera.FaceDeviationAngle) ||
									  (Math.Abs(attributes.Roll) > _configuredCamera.FaceDeviationAngle);


				uint interocularDistance;
				return (!(rectInvalid || angleDeviationInvalid)) && CalculateInterocularDistance(attributes, imageWidth, imageHeight, out interocularDistance) && (interocularDistance >= _configuredCamera.MinimumInterocularDistance);

			}

		}

		/// <summary>
		/// A face rejected by validation can still extend a nearby unknown person's track and its
		/// expiration, unless it lies on a known person's track. It never creates a new person.
		/// </summary>
		public void AddDiscardedFaceToTracking(DateTime identificationTime, Rectangle rectangle)
		{
			if (!CheckIntersectionsWithKnownPersons(identificationTime, rectangle))
			{
				lock (_detectedUnknownSubjects)
				{
					var subject_entries = TrackSubject(_detectedUnknownSubjects, identificationTime, rectangle);
					if (subject_entries.Count > 0)
					{
						C5.KeyValuePair<DateTime, Tuple<SubjectEntry, UInt32>> oneSubject;
						if (subject_entries.TryPredecessor(identificationTime, out oneSubject) || subject_entries.TrySuccessor(identificationTime, out oneSubject))
						{
							oneSubject.Value.Item1.FaceTracker.AddFace(identificationTime, rectangle);
							UpdateExistingSubject(oneSubject.Value.Item1, identificationTime, rectangle);
						}
					}
				}
			}
		}

		private string GenerateUnknownPersonIdentifier()
		{
			// The numbering comes from the engine configuration.
			return "Unknown person #" + _engineConfiguration.GetUnknownSubjectId();
		}

		/// <summary>
		/// Drops an unknown person from tracking. A notification still pending is cancelled and its
		/// sample reference released, the thumbnail is destroyed, and the Id is always removed from
		/// the unknown engine, even when it was not tracked.
		/// </summary>
		private void RemoveUnknownPerson(String unknownPersonId)
		{
			lock (_detectedUnknownSubjects)
			{
				SubjectEntry subjectInfo;
				if (_detectedUnknownSubjects.Find(ref unknownPersonId, out subjectInfo))
				{
					_detectedUnknownSubjects.Remove(unknownPersonId);
					
					if(subjectInfo.PendingNotificationTask != null)
					{
						lock (_pendingNotificationTasks)
						{
							_pendingNotificationTasks.Remove(subjectInfo.PendingNotificationTask);
						}

						subjectInfo.PendingNotificationTask.SampleWrapper.ReleaseReference();
					}

					subjectInfo.DetectedSubject.DestroyThumbnail();


				}
			}
			_unknownSubjectBiometricEngine.Delete(unknownPersonId);
		}

		/// <summary>
		/// Returns false when the Id is not tracked, and leaves the creation of a new entry to the
		/// caller.
		/// </summary>
		private bool FindAndUpdateExistingSubject(HashDictionary<String, SubjectEntry> subjectList, String id, DateTime identificationTime, Rectangle rectangle)
		{
			lock (subjectList)
			{
				SubjectEntry subjectEntry;
				if (subjectList.Find(ref id, out subjectEntry))
				{
					UpdateExistingSubject(subjectEntry, identificationTime, rectangle);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Extends the person's track. Only a face newer than the last match moves LastMatchTime,
		/// and it also moves the expiration of subjects already reported.
		/// </summary>
		private void UpdateExistingSubject(SubjectEntry subjectEntry, DateTime identificationTime, Rectangle rectangle)
		{
			subjectEntry.FaceTracker.AddFace(identificationTime, rectangle);

			if (subjectEntry.DetectedSubject.LastMatchTime < identificationTime)
			{
				subjectEntry.DetectedSubject.LastMatchTime = identificationTime;
				lock (_notifiedSubjects)
				{
					if (_notifiedSubjects.Remove(subjectEntry.DetectedSubject))
					{
						subjectEntry.DetectedSubject.ExpirationTime = identificationTime.AddSeconds(_configuredCamera.FaceAbscenceTimeout);
						_notifiedSubjects.Add(subjectEntry.DetectedSubject);
					}
				}
			}

		}

		/// <summary>
		/// For each tracked person, asks its face tracker for the nearest face before and after the
		/// given time at this position. The results are keyed by that face's time; when two people
		/// have a face at the same instant, the one with the smaller distance wins. For example,
		/// distances 40 and 25 at one timestamp keep the 25 entry.
		/// </summary>
		private TreeDictionary<System.DateTime, System.Tuple<SubjectEntry, System.UInt32>> TrackSubject(HashDictionary<String, SubjectEntry> subjectList, DateTime identificationTime, Rectangle rectangle)
		{
			var subject_entries = new TreeDictionary<DateTime, Tuple<SubjectEntry, UInt32>>();

			UInt32 distance;
			DateTime faceTime;

			lock (subjectList)
			{

				foreach (C5.KeyValuePair<String, SubjectEntry> entry in subjectList)
				{
					if (entry.Value.FaceTracker.FindPrecedingFace(identificationTime, rectangle, out distance, out faceTime))
					{
						if (!subject_entries.Contains(faceTime) || (subject_entries[faceTime].Item2 > distance))
						{
							subject_entries[faceTime] = new Tuple<SubjectEntry, UInt32>(entry.Value, distance);
						}
					}

					if (entry.Value.FaceTracker.FindSucceedingFace(identificationTime, rectangle, out distance, out faceTime))
					{
						if (!subject_entries.Contains(faceTime) || (subject_entries[faceTime].Item2 > distance))
						{
							subject_entries[faceTime] = new Tuple<SubjectEntry, UInt32>(entry.Value, distance);
						}
					}
				}

			}

			return subject_entries;
		}

		#endregion
	}
}

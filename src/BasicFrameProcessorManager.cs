/*
 * Runs face detection for up to two cameras and feeds the best face from each to identification.
 * Each frame processor owns a detection thread that drains a small frame queue and keeps only the
 * highest-quality valid face it has seen. One shared identification thread visits the processors
 * in turn and hands each stored best face to its camera. A second shared thread requests a
 * generation-0 collection every five seconds. Both shared threads start with the first added
 * processor and stop when the last is removed or Stop runs. The manager locks itself around the
 * processor list, and each processor locks itself around its best-face fields.
 */
namespace FaceRecognitionService
{
	using Neurotec.Biometrics;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Threading;

	public class BasicFrameProcessorManager : IFrameProcessorManager
	{
		/// <summary>
		/// AddFrameProcessor compares the count to this with ==, so with two processors a third add
		/// throws.
		/// </summary>
		private const uint _cameraLimit = 2; // maximum simultaneous cameras at a time

		private Thread _identificationThread;
		/// <summary>
		/// A new event is created each time the shared threads start, and both threads receive that
		/// same instance.
		/// </summary>
		private ManualResetEvent _terminationEvent;
		private Thread _garbageCollectionThread;

		private List<BasicFrameProcessor> _frameProcessors = new List<BasicFrameProcessor>();
		/// <summary>
		/// Every processor gets this event as its shared termination signal, so setting it in Stop
		/// ends all detection threads at once.
		/// </summary>
		private ManualResetEvent _processorTerminationEvent = new ManualResetEvent(false);

		private IExceptionLog _exceptionLog;

		public BasicFrameProcessorManager(IExceptionLog exceptionLog)
		{
			_exceptionLog = exceptionLog;
		}

		/// <summary>
		/// Visits the processors round-robin, letting each identify at most one pending face per
		/// visit.
		/// </summary>
		private void IdentificationThreadProcedure(object argument)
		{
			Thread.CurrentThread.Name = "Identification Thread";

			ManualResetEvent terminationEvent = (ManualResetEvent)argument;
			int index = 0;

			// WaitOne(0) only checks the event and never blocks, so the loop keeps cycling while
			// processors exist.
			while (!terminationEvent.WaitOne(0))
			{
				BasicFrameProcessor frameProcessor = null;

				lock (this)
				{
					if (_frameProcessors.Count == 0)
					{
						break;
					}

					// Wraps the index when it passes the end or the list has shrunk, e.g. with two
					// processors the indices go 0, 1, then reset to 0.
					if (index >= _frameProcessors.Count)
					{
						index = 0;
					}

					frameProcessor = _frameProcessors[index++];
				}

				// Called outside the manager lock so that identification does not hold up
				// AddFrameProcessor or RemoveFrameProcessor.
				frameProcessor.ProcessPendingFace();
			}
		}

		/// <summary>
		/// Thread references are taken under the lock but joined after it is released, because the
		/// identification thread takes the same lock and would block a join made inside it.
		/// </summary>
		public void Stop()
		{
			Thread identificationThread = null;
			Thread garbageCollectionThread = null;
			ManualResetEvent terminationEvent = null;

			lock (this)
			{
				_processorTerminationEvent.Set();

				foreach (BasicFrameProcessor frameProcessor in _frameProcessors)
				{
					frameProcessor.Stop();
				}

				_frameProcessors.Clear();

				identificationThread = _identificationThread;
				_identificationThread = null;

				garbageCollectionThread = _garbageCollectionThread;
				_garbageCollectionThread = null;

				terminationEvent = _terminationEvent;
				_terminationEvent = null;
			}

			// The garbage-collection thread is started and cleared together with the
			// identification thread, so it is non-null here too.
			if (identificationThread != null)
			{
				terminationEvent.Set();
				identificationThread.Join();
				garbageCollectionThread.Join();
			}
		}

		public IFrameProcessor AddFrameProcessor()
		{
			lock (this)
			{
				if (_frameProcessors.Count == _cameraLimit)
				{
					throw new ApplicationException("maximum camera limit reached, cannot add more cameras");
				}

				BasicFrameProcessor frameProcessor = new BasicFrameProcessor(_processorTerminationEvent, _exceptionLog);
				_frameProcessors.Add(frameProcessor);

				// Only the first processor starts the shared threads, and it gives them a fresh
				// termination event.
				if (_identificationThread == null)
				{
					_identificationThread = new Thread(IdentificationThreadProcedure);
					_terminationEvent = new ManualResetEvent(false);
					_identificationThread.Start(_terminationEvent);

					_garbageCollectionThread = new Thread(GarbageCollectionThreadProcedure);
					_garbageCollectionThread.Start(_terminationEvent);
				}

				return frameProcessor;
			}
		}

		/// <summary>
		/// A processor not in the list is still stopped, but the shared threads keep running in
		/// that case.
		/// </summary>
		public void RemoveFrameProcessor(IFrameProcessor frameProcessor)
		{
			Thread identificationThread = null;
			Thread garbageCollectionThread = null;
			ManualResetEvent terminationEvent = null;

			lock (this)
			{
				// Only removing the last processor tears down the shared threads; the removed
				// processor's own detection thread is stopped below.
				if (_frameProcessors.Remove((BasicFrameProcessor)frameProcessor))
				{
					if (_frameProcessors.Count == 0)
					{
						identificationThread = _identificationThread;
						_identificationThread = null;

						garbageCollectionThread = _garbageCollectionThread;
						_garbageCollectionThread = null;

						terminationEvent = _terminationEvent;
						_terminationEvent = null;
					}
				}
			}

			// The join happens outside the lock for the same reason as in Stop.
			if (identificationThread != null)
			{
				terminationEvent.Set();
				identificationThread.Join();
				garbageCollectionThread.Join();
			}
			((BasicFrameProcessor)frameProcessor).Stop();
		}

		private void GarbageCollectionThreadProcedure(object argument)
		{
			Thread.CurrentThread.Name = "GarbageCollectionThread";

			ManualResetEvent terminationEvent = (ManualResetEvent)argument;
			// Waits up to 5000 ms between collections and leaves at once when the event is set.
			while (!terminationEvent.WaitOne(5 * 1000))
			{
				GC.Collect(0);
			}
		}

		/// <summary>
		/// Detection happens on this class's own thread, and ProcessPendingFace is called from the
		/// manager's identification thread; the best-face fields pass the result between the two.
		/// </summary>
		private class BasicFrameProcessor : IFrameProcessor
		{
			public Thread _detectionThread;

			private NFace _bestFace;
			private DVRClientKitModule.CCkVideoSample _bestFaceSample;
			private ActiveCamera _bestFaceCamera;
			private ManualResetEvent _terminationEvent;
			private ManualResetEvent _stopEvent = new ManualResetEvent(false);
			private IExceptionLog _exceptionLog;

			/// <summary>
			/// OnFrame only enqueues while fewer than two tasks are waiting.
			/// </summary>
			private ConcurrentQueue<DetectionTask> _frameQueue = new ConcurrentQueue<DetectionTask>();
			public AutoResetEvent _newFrameEvent = new AutoResetEvent(false);

			public BasicFrameProcessor(ManualResetEvent terminationEvent, IExceptionLog exceptionLog)
			{
				_exceptionLog = exceptionLog;
				_terminationEvent = terminationEvent;
				_detectionThread = new Thread(DetectionThreadProcedure);
				_detectionThread.Start();
			}

			private void DetectionThreadProcedure()
			{
				Thread.CurrentThread.Name = "Detection Thread";

				WaitHandle[] handles = new WaitHandle[] { _newFrameEvent, _terminationEvent, _stopEvent };
				// WaitAny returns the index of the signalled handle: 0 means a new frame, while 1
				// or 2 ends the loop. The auto-reset event clears itself when it wakes this
				// thread.
				while (WaitHandle.WaitAny(handles) == 0)
				{
					DetectionTask task;
					// One signal can cover several queued frames, so the whole queue is drained.
					while (_frameQueue.TryDequeue(out task))
					{
						task._camera._frameQuotaExceeded = false;

						try
						{
							uint width = (uint)task._sample.Width;
							uint height = (uint)task._sample.Height;
							// One byte per pixel for Grayscale8U with a row stride equal to the
							// width, e.g. 640×480 gives 307200 bytes.
							uint length = width * height;
							using (Neurotec.Images.NImage image = Neurotec.Images.NImage.FromData(
								Neurotec.Images.NPixelFormat.Grayscale8U, width, height, (int)width, width,
								new Neurotec.IO.NBuffer(task._sample.Data, length, false)))
							{
								NFace face = task._camera.DetectFaces(image);
								bool bestFace = false;
								if (face.Status == NBiometricStatus.Ok)
								{
									if (task._camera.ValidateDetectedFace(face, width, height))
									{
										lock (this)
										{
											// A strictly higher quality of the first object
											// replaces the stored face, so an equal quality keeps
											// the earlier one. The replaced face is reported to
											// tracking with its sample time, then disposed and
											// released.
											if (_bestFace == null || _bestFace.Objects[0].Quality < face.Objects[0].Quality)
											{
												if (_bestFace != null)
												{
													task._camera.AddDiscardedFaceToTracking(_bestFaceSample.Time, _bestFace.Objects[0].BoundingRect);
													_bestFace.Dispose();
													if (System.Runtime.InteropServices.Marshal.IsComObject(_bestFaceSample)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_bestFaceSample);
												}

												_bestFace = face;
												_bestFaceSample = task._sample;
												_bestFaceCamera = task._camera;
												bestFace = true;
											}
										}
									}
									else
									{
										// A face that fails camera validation is reported to
										// tracking and then disposed below.
										task._camera.AddDiscardedFaceToTracking(task._sample.Time, face.Objects[0].BoundingRect);
									}
								}

								// Any face not kept as the best one is disposed here, including
								// rejected or failed detections, and its sample is released.
								if (!bestFace)
								{
									face.Dispose();
									if (System.Runtime.InteropServices.Marshal.IsComObject(task._sample)) System.Runtime.InteropServices.Marshal.ReleaseComObject(task._sample);
								}
							}
						}
						catch (Exception exception)
						{
							_exceptionLog.LogException(exception);
						}
					}
				}

				// A stopped processor's best face is never identified, so it is released here.
				lock (this)
				{
					if (_bestFace != null)
					{
						_bestFace.Dispose();
						_bestFace = null;
						if (System.Runtime.InteropServices.Marshal.IsComObject(_bestFaceSample)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_bestFaceSample);
						_bestFaceSample = null;
					}
				}
			}

			/// <summary>
			/// Takes the stored face, sample and camera under the lock and clears them, so
			/// detection can collect a new best while identification runs outside the lock.
			/// </summary>
			public void ProcessPendingFace()
			{
				NFace face = null;
				ActiveCamera camera = null;
				DVRClientKitModule.CCkVideoSample sample = null;

				lock (this)
				{
					if (_bestFace == null)
					{
						return;
					}

					face = _bestFace;
					_bestFace = null;
					camera = _bestFaceCamera;
					sample = _bestFaceSample;
					_bestFaceSample = null;
				}

				try
				{
					NSubject subject = camera.ProcessFace(face);
					face.Dispose();

					camera.RemoveExpiredSubjects(sample.Time);
					if (subject != null)
					{
						// When a subject is found, the sample is handed on in a wrapper; otherwise
						// it is released here.
						camera.ProcessIdentifiedSubject(new VideoSampleWrapper(sample, 1), subject);
					}
					else if (System.Runtime.InteropServices.Marshal.IsComObject(sample))
					{
						System.Runtime.InteropServices.Marshal.ReleaseComObject(sample);
					}

					camera.ProcessPendingSubjects();
				}
				catch (Exception exception)
				{
					face.Dispose();
					_exceptionLog.LogException(exception);
				}
			}

			/// <summary>
			/// Returns false and drops the frame when two tasks are already queued.
			/// </summary>
			public bool OnFrame(ActiveCamera camera, DVRClientKitModule.CCkVideoSample sample)
			{
				if (_frameQueue.Count < 2)
				{
					_frameQueue.Enqueue(new DetectionTask(camera, sample));
					_newFrameEvent.Set();
					return true;
				}

				return false;
			}

			/// <summary>
			/// Ends this processor's detection thread and waits for it; the shared termination event
			/// ends every processor's.
			/// </summary>
			public void Stop()
			{
				_stopEvent.Set();
				_detectionThread.Join();
			}
		}
	}
}

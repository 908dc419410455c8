namespace FaceRecognitionService
{
	using Neurotec.Biometrics;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Threading;

	/// <summary>
	/// Runs one detection thread per camera processor, which takes every valid face of a frame, plus
	/// a shared identification thread, which identifies each face and hands the result to its camera
	/// as a NotificationTask, and a periodic GC thread; the shared threads exist only while at least
	/// one processor is registered.
	/// </summary>
	public class AdvancedFrameProcessorManager : IFrameProcessorManager
	{
		/// <summary>
		/// AddFrameProcessor throws once this many processors are registered.
		/// </summary>
		private const uint _cameraLimit = 8; // maximum simultaneous cameras at a time

		/// <summary>
		/// While this many faces wait for identification, faces of new frames are only tracked.
		/// </summary>
		private const int _maximumTaskCount = 32;

		private Thread _identificationThread;
		private ManualResetEvent _terminationEvent;
		private Thread _garbageCollectionThread;

		private List<AdvancedFrameProcessor> _frameProcessors = new List<AdvancedFrameProcessor>();
		private ManualResetEvent _processorTerminationEvent = new ManualResetEvent(false);

		private ConcurrentQueue<IdentificationTask> _identificationQueue = new ConcurrentQueue<IdentificationTask>();
		private AutoResetEvent _newIdentificationTaskEvent = new AutoResetEvent(false);

		private IExceptionLog _exceptionLog;

		public AdvancedFrameProcessorManager(IExceptionLog exceptionLog)
		{
			_exceptionLog = exceptionLog;
		}

		private void IdentificationThreadProcedure(object argument)
		{
			Thread.CurrentThread.Name = "Identification Thread";

			WaitHandle[] handles = new WaitHandle[] { _newIdentificationTaskEvent, (ManualResetEvent)argument };
			IdentificationTask task;
			while (WaitHandle.WaitAny(handles) == 0)
			{
				while (_identificationQueue.TryDequeue(out task))
				{
					NSubject subject = null;
					try
					{
						subject = task._camera.ProcessFace(task._face);
					}
					catch (Exception exception)
					{
						_exceptionLog.LogException(exception);
					}

					// The camera's notification thread takes over the subject and both references;
					// without a result, or with the camera's queue full, they are given back here.
					if (subject == null || !task._camera.AddNotificationTask(new NotificationTask(task._sampleWrapper, subject, task._faceWrapper)))
					{
						Release(task, subject);
					}
				}
			}

			// Faces still waiting when the manager stops are not identified.
			while (_identificationQueue.TryDequeue(out task))
			{
				Release(task, null);
			}
		}

		private static void Release(IdentificationTask task, NSubject subject)
		{
			if (subject != null)
			{
				subject.Dispose();
			}
			task._faceWrapper.ReleaseReference();
			task._sampleWrapper.ReleaseReference();
		}

		public void Stop()
		{
			Thread identificationThread = null;
			Thread garbageCollectionThread = null;
			ManualResetEvent terminationEvent = null;

			lock (this)
			{
				// Shared by every processor's detection thread, so setting it ends all of them.
				_processorTerminationEvent.Set();

				foreach (AdvancedFrameProcessor frameProcessor in _frameProcessors)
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

				AdvancedFrameProcessor frameProcessor = new AdvancedFrameProcessor(this);
				_frameProcessors.Add(frameProcessor);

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

		public void RemoveFrameProcessor(IFrameProcessor frameProcessor)
		{
			Thread identificationThread = null;
			Thread garbageCollectionThread = null;
			ManualResetEvent terminationEvent = null;

			lock (this)
			{
				// Only removing the last processor tears down the shared threads; the removed
				// processor's own detection thread is stopped below.
				if (_frameProcessors.Remove((AdvancedFrameProcessor)frameProcessor))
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

			if (identificationThread != null)
			{
				terminationEvent.Set();
				identificationThread.Join();
				garbageCollectionThread.Join();
			}
			((AdvancedFrameProcessor)frameProcessor).Stop();
		}

		private void GarbageCollectionThreadProcedure(object argument)
		{
			Thread.CurrentThread.Name = "GarbageCollectionThread";

			ManualResetEvent terminationEvent = (ManualResetEvent)argument;
			while (!terminationEvent.WaitOne(5 * 1000))
			{
				GC.Collect(0);
			}
		}

		private class AdvancedFrameProcessor : IFrameProcessor
		{
			private Thread _detectionThread;
			private AdvancedFrameProcessorManager _manager;

			private ConcurrentQueue<DetectionTask> _frameQueue = new ConcurrentQueue<DetectionTask>();
			private AutoResetEvent _newFrameEvent = new AutoResetEvent(false);
			private ManualResetEvent _stopEvent = new ManualResetEvent(false);

			public AdvancedFrameProcessor(AdvancedFrameProcessorManager manager)
			{
				_manager = manager;
				_detectionThread = new Thread(DetectionThreadProcedure);
				_detectionThread.Start();
			}

			private void DetectionThreadProcedure()
			{
				Thread.CurrentThread.Name = "Detection Thread";

				WaitHandle[] handles = new WaitHandle[] { _newFrameEvent, _manager._processorTerminationEvent, _stopEvent };
				while (WaitHandle.WaitAny(handles) == 0)
				{
					DetectionTask task;
					while (_frameQueue.TryDequeue(out task))
					{
						// Clearing the quota flag lets the camera submit frames again.
						task._camera._frameQuotaExceeded = false;

						try
						{
							DetectFaces(task);
						}
						catch (Exception exception)
						{
							_manager._exceptionLog.LogException(exception);
						}
					}
				}
			}

			/// <summary>
			/// Queues one identification task per valid face; the frame and the detection result
			/// are shared by those tasks and released by the last of them. Faces that are not valid
			/// still extend tracking.
			/// </summary>
			private void DetectFaces(DetectionTask task)
			{
				uint width = (uint)task._sample.Width;
				uint height = (uint)task._sample.Height;
				List<NFace> validFaces = new List<NFace>();
				NFace face;
				// The luminance plane comes first: one byte per pixel with no row padding.
				using (Neurotec.Images.NImage image = Neurotec.Images.NImage.FromData(
					Neurotec.Images.NPixelFormat.Grayscale8U, width, height, (int)width, width,
					new Neurotec.IO.NBuffer(task._sample.Data, width * height, false)))
				{
					face = task._camera.DetectFaces(image);
				}

				if (face.Status == NBiometricStatus.Ok)
				{
					foreach (NLAttributes attributes in face.Objects)
					{
						NFace singleFace = new NFace(attributes);
						if (_manager._identificationQueue.Count < _maximumTaskCount && task._camera.ValidateDetectedFace(singleFace, width, height))
						{
							validFaces.Add(singleFace);
						}
						else
						{
							task._camera.AddDiscardedFaceToTracking(task._sample.Time, attributes.BoundingRect);
						}
					}
				}

				if (validFaces.Count == 0)
				{
					face.Dispose();
					if (Marshal.IsComObject(task._sample))
					{
						Marshal.ReleaseComObject(task._sample);
					}
					return;
				}

				VideoSampleWrapper sampleWrapper = new VideoSampleWrapper(task._sample, validFaces.Count);
				DisposableWrapper<NFace> faceWrapper = new DisposableWrapper<NFace>(face, validFaces.Count);
				foreach (NFace validFace in validFaces)
				{
					_manager._identificationQueue.Enqueue(new IdentificationTask(task._camera, validFace, sampleWrapper, faceWrapper));
				}
				_manager._newIdentificationTaskEvent.Set();
			}

			public bool OnFrame(ActiveCamera camera, DVRClientKitModule.CCkVideoSample sample)
			{
				// The queue holds at most two frames; a false return leaves the sample with the
				// caller.
				if (_frameQueue.Count < 2)
				{
					_frameQueue.Enqueue(new DetectionTask(camera, sample));
					_newFrameEvent.Set();
					return true;
				}

				return false;
			}

			/// <summary>
			/// Ends this processor's detection thread and waits for it; the shared processor
			/// termination event ends every processor's.
			/// </summary>
			public void Stop()
			{
				_stopEvent.Set();
				_detectionThread.Join();
			}
		}
	}
}

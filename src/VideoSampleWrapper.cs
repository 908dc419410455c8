using System.Runtime.InteropServices;
using System.Threading;

namespace FaceRecognitionService
{
    public class VideoSampleWrapper
    {
        /// <summary>
        /// referenceCount must equal the number of consumers that will each call ReleaseReference
        /// exactly once.
        /// </summary>
        public VideoSampleWrapper(DVRClientKitModule.CCkVideoSample sample, int referenceCount)
        {
            _sample = sample;
            _referenceCount = referenceCount;
        }

        // Decrement reference count. When references count drops to zero sample will be released and will return to the pool 
        public void ReleaseReference()
        {
            // Sample reference count protection, probably not needed because of the buffering implementation,
            // but we still need to inrement/decrement atomically            
            if (Interlocked.Decrement(ref _referenceCount) == 0)
                if (Marshal.IsComObject(_sample)) Marshal.ReleaseComObject(_sample);
        }

        public DVRClientKitModule.CCkVideoSample Sample { get { return _sample; } }

        private DVRClientKitModule.CCkVideoSample _sample = null;
        private volatile int _referenceCount = 0;
    }
}

/*
 * Carries a camera, a detected face and the wrappers of its video sample and face together as one
 * unit of identification work. The fields are public and the class has no logic.
 */
using Neurotec.Biometrics;

namespace FaceRecognitionService
{
    public class IdentificationTask
    {
        public ActiveCamera _camera;
        public NFace _face;
        public VideoSampleWrapper _sampleWrapper;
        public DisposableWrapper<NFace> _faceWrapper;

        public IdentificationTask(ActiveCamera camera, NFace face, VideoSampleWrapper sampleWrapper, DisposableWrapper<NFace> faceWrapper)
        {
            _camera = camera;
            _face = face;
            _sampleWrapper = sampleWrapper;
            _faceWrapper = faceWrapper;
        }
    }
}

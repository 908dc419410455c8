namespace FaceRecognitionService
{
    using DVRClientKitModule;

    /// <summary>
    /// Defines method for frame processors.
    /// </summary>
    public interface IFrameProcessor
    {
        /// <summary>
        /// Called for each video sample; the return value tells the caller whether the frame was
        /// accepted for processing.
        /// </summary>
        bool OnFrame(ActiveCamera camera, CCkVideoSample sample);
        void Stop();
    }
}

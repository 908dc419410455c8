namespace FaceRecognitionService
{
    /// <summary>
    /// Defines methods for managing multiple frame processors working in parallel.
    /// </summary>
    public interface IFrameProcessorManager
    {
        /// <summary>
        /// Each processor works in parallel; a processor obtained here must be handed back through
        /// RemoveFrameProcessor.
        /// </summary>
        IFrameProcessor AddFrameProcessor();
        void RemoveFrameProcessor(IFrameProcessor frameProcessor);
        void Stop();
    }
}

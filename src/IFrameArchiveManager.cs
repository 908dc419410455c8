using System;

namespace FaceRecognitionService
{
    /// <summary>
    /// Provides method for communication with frame archive.
    /// </summary>
    public interface IFrameArchiveManager
    {
        /// <summary>
        /// Returns false when no path could be generated; framePath is passed by ref and may be
        /// changed.
        /// </summary>
        bool GenerateFramePath(DateTime time, ref string framePath);
    }
}

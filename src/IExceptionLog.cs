/*
 * Contract for writing debug messages and exceptions to an exception log.
 */
using System;

namespace FaceRecognitionService
{
    public interface IExceptionLog
    {
        void LogDebugMessage(string message);
        void LogException(Exception exception);
    }
}

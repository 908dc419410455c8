/*
 * Contract for logging messages tagged by component and severity, and exposing a message list.
 */
using System.Collections.Generic;

namespace FaceRecognitionService
{
    public interface IDiagnosticsLog
    {
        void LogMessage(Components component, Levels level, string message);
        List<Message> Messages { get; }
    }
}

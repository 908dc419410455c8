/*
 * Contract for one server's connection settings and its external event source identity. Port is
 * nullable, so an unset port stays distinct from zero.
 */
namespace FaceRecognitionService
{
    /// <summary>
    /// Defines connection settings of a server.
    /// </summary>
    public interface IServerConfiguration
    {
        string Server { get; set; }
        ushort? Port { get; set; }
        string User { get; set; }
        string PlainPassword { get; set; }
        string ExternalEventSourceGuid { get; set; }
        string ExternalEventSourceTitle { get; set; }
        bool UseCustomExternalEventSourceGuid { get; set; }
    }
}

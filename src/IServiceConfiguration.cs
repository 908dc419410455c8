/*
 * Contract for service-level settings: HTTP user name and port, ODBC connection string, frame
 * archive quota and location, and language. The plain HTTP password is read-only here.
 */
using IO = System.IO;
using Microsoft.Win32;
using Neurotec;
using Neurotec.Licensing;

namespace FaceRecognitionService
{
    /// <summary>
    /// Defines properties related to service infrastructure.
    /// </summary>
    public interface IServiceConfiguration
    {
        string HttpUsername { get; set; }
        string PlainHttpPassword { get; }
        ushort? HttpPort { get; set; }
        string ODBCConnectionString { get; set; }
        byte? FrameArchiveQuota { get; set; }
        string FrameArchiveLocation { get; set; }
        string Language { get; set; }
    }
}

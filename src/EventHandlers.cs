using System.Linq;

namespace FaceRecognitionService
{
    /// <summary>
    /// Called when a server configuration is changed.
    /// The cameras which use that server must also be restarted.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    public delegate void ServerConfigurationChangedHandler(object sender, bool serverConfigurationChanged, bool externalEventSourceConfigurationChanged);

    /// <summary>
    /// Called when a tag is associated to a row format, and when a widget
    /// with such row format is on a page.
    /// </summary>
    public delegate void TagRowFormatAddedHandler(Tag tag, uint rowFormatId);

    /// <summary>
    /// Called when a tag is disassociated from a row format, and when a widget
    /// with such row format is on a page.
    /// </summary>
    public delegate void TagRowFormatRemovedHandler(Tag tag, uint rowFormatId);

    /// <summary>
    /// Called when frame archive location is changed.
    /// </summary>
    public delegate void FrameArchiveLocationChangedHandler(object sender, string frameArchiveLocation);

    /// <summary>
    /// Called when any of the recognition settings are modified.
    /// </summary>
    public delegate void RecognitionSettingsChangedHandler(object sender);
}

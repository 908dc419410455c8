/*
 * Carries the cameras offered by one server, together with that server's identifier, to a view.
 * Both values are fixed at construction.
 */
namespace FaceRecognitionService
{
    public class CameraListViewModel
    {
        private AvailableCameras _availableCameras;
        private string _server;

        public CameraListViewModel(AvailableCameras availableCameras, string server)
        {
            _availableCameras = availableCameras;
            _server = server;
        }

        public AvailableCameras AvailableCameras { get { return _availableCameras; } }
        public string Server { get { return _server; } }
    }
}

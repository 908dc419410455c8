/*
 * Marks the camera list for data contract serialization as a collection named AvailableCameras.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FaceRecognitionService
{
    [CollectionDataContract(Name = "AvailableCameras")]
    public class AvailableCameras : List<AvailableCamera> { }
}

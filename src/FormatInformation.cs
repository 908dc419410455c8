/*
 * Declares two data-contract types, each holding a three-element string array. They give the
 * serialized form of a computer-id file and of a license file.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace FaceRecognitionService
{
    #region Computer ID
    [DataContract(Namespace = "")]
    internal class ComputerIdFile
    {
        [DataMember]
        public string[] Components = new string[3];
    }
    #endregion

    #region License
    [DataContract(Namespace = "")]
    internal class LicenseFile
    {
        [DataMember]
        public string[] Components = new string[3];
    }
    #endregion

}

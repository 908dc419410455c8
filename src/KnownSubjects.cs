/*
 * A list of known subjects that can be serialized, with a constructor that copies the entries of
 * another list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Neurotec.Biometrics;

namespace FaceRecognitionService
{

    /// <summary>
    /// Fixes the serialized collection element name as KnownSubjects.
    /// </summary>
    [CollectionDataContract(Name = "KnownSubjects")]
    public class KnownSubjects : List<KnownSubject>
    {

        public KnownSubjects()
        {
        }

        /// <summary>
        /// A null argument gives an empty list. Otherwise entries are added in the source list's
        /// order.
        /// </summary>
        public KnownSubjects(List<KnownSubject> knownSubjects)
        {
            if (knownSubjects != null)
            {
                foreach (KnownSubject knownSubject in knownSubjects)
                {
                    Add(knownSubject);
                }
            }
        }

    }
}

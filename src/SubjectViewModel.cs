using System.Collections.Generic;

namespace FaceRecognitionService
{
    /// <summary>
    /// Form model for adding or editing a subject: its face entries with their verification result
    /// and the tags to choose from. Errors start cleared and are set only by Validate.
    /// </summary>
    public class SubjectViewModel : ViewModel
    {
        private KnownSubject _knownSubject;
        private SubjectViewModelAction _action;
        private List<Tag> _tags;

        public SubjectViewModel(KnownSubject knownSubject, SubjectViewModelAction action, List<Tag> tags, LicenseInfo licenseInfo)
            : base("Subjects", licenseInfo)
        {
            _knownSubject = knownSubject;
            _action = action;
            _tags = tags;
        }

        /// <summary>
        /// A subject needs a name and at least one face that was recognized.
        /// </summary>
        public bool Validate()
        {
            IdEmpty = string.IsNullOrWhiteSpace(_knownSubject.Id);
            NoValidFace = !_knownSubject.FaceEntries.Exists(faceEntry => faceEntry.Valid);
            return !IdEmpty && !NoValidFace;
        }

        public bool IdEmpty { get; private set; }
        public bool NoValidFace { get; private set; }
        public KnownSubject KnownSubject { get { return _knownSubject; } }
        public SubjectViewModelAction Action { get { return _action; } }
        public List<Tag> Tags { get { return _tags; } }
    }
}

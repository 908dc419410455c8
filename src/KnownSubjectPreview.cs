/*
 * Copies a subject's identifier, GUID and tag, and loads every face entry's thumbnail as plain
 * Base64 text. Unlike KnownSubject.GetFaceThumbnail, it adds no data URI prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FaceRecognitionService
{
    public class KnownSubjectPreview
    {
        private string _id;
        private string _guid;
        private string _tag;
        private List<string> _images = new List<string>();

        public KnownSubjectPreview(KnownSubject knownSubject)
        {
            _id = knownSubject.Id;
            _guid = knownSubject.Guid;
            _tag = knownSubject.Tag;
            string path = Common.GetProgramDataPath();
            path = Path.Combine(path, "Thumbnails");
            path = Path.Combine(path, knownSubject.Guid);

            // Each entry is read by its thumbnail name whatever its Persisted flag. Every entry
            // therefore needs a file in the subject's thumbnail folder, or File.ReadAllBytes
            // throws.
            foreach (KnownSubject.FaceEntry faceEntry in knownSubject.FaceEntries)
            {
                _images.Add(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(path, faceEntry.ThumbnailFileName))));
            }
        }

        public string Id { get { return _id; } }
        public string Guid { get { return _guid; } }
        public string Tag { get { return _tag; } }
        public List<string> Images { get { return _images; } }   
    }
}

/*
 * Models a known person as an identifier, a tag, a GUID and a list of face entries, all serialized
 * through data contracts. A face entry is either persisted or temporary. A persisted entry has a
 * thumbnail in a Thumbnails subfolder named by the GUID. A temporary entry has an image file in a
 * shared Uploads folder. Thumbnail lookups choose the folder by that flag. Merging takes templates
 * from another copy of the subject and deletes the thumbnails of faces this copy no longer holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Drawing;
using Neurotec.Biometrics;
using System.Drawing.Imaging;

namespace FaceRecognitionService
{
    [DataContract]
    public class KnownSubject
    {
        private string _id;

        public bool IsGuidEmpty()
        {
            return _guid == System.Guid.Empty;
        }

        public void GenerateGuid()
        {
            _guid = System.Guid.NewGuid();
        }

        /// <summary>
        /// Returns a data URI that a page can use as an image source. A persisted entry is read
        /// from this subject's thumbnail folder and labeled PNG. Any other entry is read from the
        /// upload folder by its temporary name and labeled JPEG. The whole file is read on each
        /// call, and File.ReadAllBytes throws if the file is missing.
        /// </summary>
        public string GetFaceThumbnail(KnownSubject.FaceEntry faceEntry)
        {
            if (faceEntry.Persisted)
            {
                byte[] image = File.ReadAllBytes(Path.Combine(ThumbnailDirectory, faceEntry.ThumbnailFileName));
                return "data:image/png;base64," + Convert.ToBase64String(image);
            }
            else
            {
                byte[] image = File.ReadAllBytes(Path.Combine(UploadDirectory, faceEntry.TemporaryFileName));
                return "data:image/jpeg;base64," + Convert.ToBase64String(image);
            }
        }

        /// <summary>
        /// One face image of a subject. Only the thumbnail name, template and description are data
        /// members, so the rest of its state lives only in memory.
        /// </summary>
        [DataContractAttribute]
        public class FaceEntry
        {
            private string _thumbnailFileName;
            private string _temporaryFileName;
            private byte[] _template;
            private System.Drawing.Image _image;
            private bool _persisted;
            private bool _valid;
            private string _description;
            private bool _verified;

            public FaceEntry() { }

            /// <summary>
            /// Builds an entry from a file name. A persisted entry only records its thumbnail name
            /// and counts as valid. A temporary entry loads its image from the upload folder and
            /// stays not valid. Both kinds are marked verified.
            /// </summary>
            public FaceEntry(string filename, bool persisted)
            {
                _persisted = persisted;
                _verified = true;

                if (_persisted)
                {
                    _thumbnailFileName = filename;
                    _valid = true;
                }
                else
                {
                    _temporaryFileName = filename;

                    using(FileStream fs = new FileStream(Path.Combine(Common.GetProgramDataPath(), "Uploads", _temporaryFileName), FileMode.Open, FileAccess.Read))
                    {
                        // The image reads its stream for as long as it lives, so it gets a copy
                        // that stays open.
                        MemoryStream data = new MemoryStream();
                        fs.CopyTo(data);
                        _image = System.Drawing.Image.FromStream(data);
                    }
                    
                    _persisted = false;
                }
            }

            /// <summary>
            /// Wraps an image received in memory and writes it to the upload folder under a fresh
            /// name, so GetFaceThumbnail can read it back later. Valid and Verified stay false.
            /// </summary>
            public FaceEntry(System.Drawing.Image image)
            {
                _image = image;
                // Format N gives 32 hex digits without hyphens, so the name holds only letters and
                // digits and is unlikely to collide. It gets a .jpg extension whatever the image's
                // real format is.
                _temporaryFileName = String.Format("{0}.jpg", System.Guid.NewGuid().ToString("N"));
                using (MemoryStream m = new MemoryStream())
                {
                    using (FileStream fs = new FileStream(Path.Combine(Common.GetProgramDataPath(), "Uploads", _temporaryFileName), FileMode.Create, FileAccess.ReadWrite))
                    {
                        // The image is saved in its own RawFormat into memory first, and the bytes
                        // are then copied to the file.
                        image.Save(m, image.RawFormat);
                        byte[] data = m.ToArray();
                        fs.Write(data, 0, data.Length);
                    }
                }

                _persisted = false;
            }

            [DataMemberAttribute]
            public string ThumbnailFileName
            {
                get { return _thumbnailFileName; }
                set { _thumbnailFileName = value; }
            }

            [DataMemberAttribute]
            public byte[] Template
            {
                get { return _template; }
                set { _template = value; }
            }

            /// <summary>
            /// Not a data member, so a deserialized entry reads false until code sets it.
            /// GetFaceThumbnail branches on this flag and MergeExistingFaces matches on it.
            /// </summary>
            public bool Persisted
            {
                get { return _persisted; }
                set { _persisted = value; }
            }

            public bool Valid
            {
                get { return _valid; }
                set { _valid = value; }
            }
            public System.Drawing.Image Image { get { return _image; } }

            public string TemporaryFileName
            {
                get { return _temporaryFileName; }
            }

            [DataMemberAttribute]
            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }

            /// <summary>
            /// Set true only by the file-name constructor; the image constructor and
            /// deserialization leave it false.
            /// </summary>
            public bool Verified { get { return _verified; } }
        }

        /// <summary>
        /// Takes data from another copy of the same subject. For each of its entries, a persisted
        /// entry here with the same thumbnail name receives that entry's template. An entry with no
        /// such match has its thumbnail file deleted. Entries here that the other copy lacks are
        /// kept unchanged.
        /// </summary>
        public void MergeExistingFaces(KnownSubject knownSubject)
        {
            foreach(FaceEntry faceEntry in knownSubject.FaceEntries)
            {
                FaceEntry existingFace = _faceEntries.Find(existingFaceEntry => (existingFaceEntry.Persisted && existingFaceEntry.ThumbnailFileName == faceEntry.ThumbnailFileName));
                if (existingFace != null)
                {
                    existingFace.Template = faceEntry.Template;
                }
                else
                {
                    // The folder path is built from this subject's own GUID, not from the other
                    // copy's.
                    File.Delete(Path.Combine(ThumbnailDirectory, faceEntry.ThumbnailFileName));
                }
            }

            _lastPersistedThumbnailIndex = knownSubject.LastPersistedThumbnailIndex;
        }

        [DataMemberAttribute]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private List<FaceEntry> _faceEntries = new List<FaceEntry>();

        [DataMemberAttribute]
        public List<FaceEntry> FaceEntries
        {
            get { return _faceEntries; }
            set { _faceEntries = value; }
        }

        private uint _lastPersistedThumbnailIndex = 0;

        [DataMemberAttribute]
        public uint LastPersistedThumbnailIndex
        {
            get { return _lastPersistedThumbnailIndex; }
            set { _lastPersistedThumbnailIndex = value; }
        }

        private System.Guid _guid;

        [DataMemberAttribute]
        public string Guid
        {
            // Format B writes the hyphenated hex groups inside braces. The same string also names
            // the thumbnail folder.
            get { return _guid.ToString("B"); }
            // Guid.Parse accepts the standard GUID formats and throws on null or non-GUID text, so
            // a bad value in serialized data makes deserialization fail.
            set { _guid = System.Guid.Parse(value); }
        }

        private string _tag;

        [DataMemberAttribute]
        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public string ThumbnailDirectory
        {
            get
            {
                string path = Common.GetProgramDataPath();
                path = Path.Combine(path, "Thumbnails");
                path = Path.Combine(path, Guid);
                return path;
            }
        }

        public string UploadDirectory { get { return Path.Combine(Common.GetProgramDataPath(), "Uploads"); } }
    }
}

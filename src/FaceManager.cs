/*
 * Enrolls, checks and removes face subjects. AddSubject runs face detection and template creation
 * on each image not yet persisted, and saves a thumbnail and the template bytes for each image
 * that succeeds. It then merges the records of every entry into one template and hands that to the
 * server manager, saves the configuration and deletes the uploaded temporary files.
 * VerifySubjectFaces runs the same detection but stores only whether it worked, and RemoveSubject
 * undoes enrollment in server, configuration and thumbnail order. Detection tries the stricter
 * preset (50) before the looser one (20).
 */
using System;
using System.Linq;
using System.Web.Http;
using System.IO;
using Neurotec.Biometrics;
using Neurotec;
using System.Drawing;
using Neurotec.Images;
using Neurotec.Licensing;
using System.Web.Http.Validation;

namespace FaceRecognitionService
{
    public class FaceManager : IFaceManager
    {
        private IEngineConfiguration _engineConfiguration;
        private ServerManager _serverManager;
        private IExceptionLog _exceptionLog;

        public FaceManager(IEngineConfiguration engineConfiguration, ServerManager serverManager, IExceptionLog exceptionLog)
        {
            _engineConfiguration = engineConfiguration;
            _serverManager = serverManager;
            _exceptionLog = exceptionLog;
        }

        public void AddSubject(KnownSubject knownSubject)
        {
            // The GUID must exist before it names the subject's thumbnail folder below.
            if (knownSubject.IsGuidEmpty())
            {
                knownSubject.GenerateGuid();
            }
            string thumbnailsPath = Common.GetProgramDataPath();
            thumbnailsPath = Path.Combine(thumbnailsPath, "Thumbnails");
            // Throws ArgumentException if the GUID would resolve outside the Thumbnails folder.
            thumbnailsPath = CombineWithinFolder(thumbnailsPath, knownSubject.Guid);
            if (!Directory.Exists(thumbnailsPath))
            {
                Directory.CreateDirectory(thumbnailsPath);
            }

            // Collects the face records of every entry, both newly detected and previously
            // persisted, into the single template that gets enrolled.
            NLTemplate nlTemplate = new NLTemplate();
            foreach (KnownSubject.FaceEntry faceEntry in knownSubject.FaceEntries)
            {
                if (!faceEntry.Persisted)
                {
                    // A fresh engine per image. If no preset gives exactly one face with a
                    // template, the entry stays unpersisted and adds no records.
                    using (Bitmap bitmap = new Bitmap(faceEntry.Image))
                    using (NImage image = NImage.FromBitmap(bitmap))
                    using (NBiometricEngine biometricEngine = NBiometricEnginePresets.CreateDefaultEngine())
                    {
                        foreach (NBiometricEnginePreset preset in NBiometricEnginePresets.Presets)
                        {
                            NBiometricEnginePresets.ApplyPreset(biometricEngine, preset);
                            NFace face = biometricEngine.DetectFaces(image);
                            // Zero or several faces in the image fail this preset, and the next
                            // preset is tried.
                            if (face.Status == NBiometricStatus.Ok && face.Objects.Count == 1)
                            {
                                using (NSubject subject = new NSubject())
                                {
                                    subject.Faces.Add(face);
                                    if (biometricEngine.CreateTemplate(subject) == NBiometricStatus.Ok)
                                    {
                                        // Post-increment uses the current index and then advances
                                        // it, so index 3 writes "3.png" and leaves 4. This only
                                        // happens after template creation succeeded.
                                        string thumbnailFileName = string.Format("{0}.png", knownSubject.LastPersistedThumbnailIndex++);
                                        face.Objects[0].Thumbnail.Save(Path.Combine(thumbnailsPath, thumbnailFileName), NImageFormat.Png);
                                        faceEntry.ThumbnailFileName = thumbnailFileName;

                                        // Storing the bytes and setting Persisted lets later calls
                                        // rebuild this entry from the bytes at the else branch
                                        // instead of detecting again.
                                        var buffer = subject.Faces[0].Objects[0].Template.Save();
                                        faceEntry.Template = buffer.ToArray();
                                        faceEntry.Persisted = true;
                                        foreach (NLRecord nlRecord in subject.Faces[0].Objects[0].Template.Records)
                                        {
                                            // Clones are added so the combined template holds its
                                            // own records, not those of the subject disposed at
                                            // the end of the using block.
                                            nlTemplate.Records.Add((NLRecord)nlRecord.Clone());
                                        }
                                        // Stops at the first preset that works, so a lower
                                        // threshold is only used when the stricter one fails.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Persisted entries skip detection and are rebuilt from their saved template
                    // bytes.
                    NLTemplate persistedTemplate = new NLTemplate(faceEntry.Template);
                    foreach (NLRecord nlRecord in persistedTemplate.Records)
                    {
                        nlTemplate.Records.Add((NLRecord)nlRecord.Clone());
                    }
                }
            }

            NTemplate template = new NTemplate();
            template.Faces = nlTemplate;

            NSubject enrolledSubject = new NSubject();
            enrolledSubject.SetTemplate(template);
            enrolledSubject.Id = knownSubject.Id;
            if (!string.IsNullOrWhiteSpace(knownSubject.Tag))
            {
                // The Tag property is only set when the tag is not blank.
                enrolledSubject.Properties.Add("Tag", knownSubject.Tag);
            }
            
            // No try/catch here, unlike the other methods. If the server call throws, the
            // configuration is not saved and the uploads are kept.
            _serverManager.AddSubject(enrolledSubject);

            _engineConfiguration.AddKnownSubject(knownSubject);
            _engineConfiguration.Save();

            // Temporary uploads are deleted only after enrollment and the save succeeded. Each
            // file path is kept inside the Uploads folder.
            foreach (KnownSubject.FaceEntry faceEntry in knownSubject.FaceEntries)
            {
                if (!string.IsNullOrWhiteSpace(faceEntry.TemporaryFileName))
                {
                    File.Delete(CombineWithinFolder(Path.Combine(Common.GetProgramDataPath(), "Uploads"), faceEntry.TemporaryFileName));
                }
            }
        }

        public DetectedSubject[] GetDetectedSubjects(string cameraGuid)
        {
            return _serverManager.GetDetectedSubjects(cameraGuid);
        }

        /// <summary>
        /// Entries are first marked invalid, so one that throws partway stays invalid. Any
        /// exception is logged and swallowed, and the entries after it are left unchecked.
        /// Persisted entries are not touched.
        /// </summary>
        public void VerifySubjectFaces(KnownSubject knownSubject)
        {
            try
            {
                foreach (KnownSubject.FaceEntry faceEntry in knownSubject.FaceEntries)
                {
                    if (!faceEntry.Persisted)
                    {
                        faceEntry.Valid = false;
                        bool found = false;
                        using (Bitmap bitmap = new Bitmap(faceEntry.Image))
                        using (NImage image = NImage.FromBitmap(bitmap))
                        using (NBiometricEngine biometricEngine = NBiometricEnginePresets.CreateDefaultEngine())
                        {
                            foreach (NBiometricEnginePreset preset in NBiometricEnginePresets.Presets)
                            {
                                NBiometricEnginePresets.ApplyPreset(biometricEngine, preset);
                                NFace face = biometricEngine.DetectFaces(image);
                                if (face.Status == NBiometricStatus.Ok && face.Objects.Count == 1)
                                {
                                    using (NSubject subject = new NSubject())
                                    {
                                        subject.Faces.Add(face);
                                        if (biometricEngine.CreateTemplate(subject) == NBiometricStatus.Ok)
                                        {
                                            // Records which preset's name ("normal" or
                                            // "acceptable") the face passed with.
                                            faceEntry.Description = preset.Description;
                                            found = true;
                                            faceEntry.Valid = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!found)
                            {
                                faceEntry.Description = "unrecognized";
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _exceptionLog.LogException(exc);
            }
        }

        /// <summary>
        /// The steps run in order: ID lookup, server removal, configuration removal and save, then
        /// recursive thumbnail deletion. A failure is logged and skips every later step.
        /// </summary>
        public void RemoveSubject(string subjectGuid)
        {
            try
            {
                string subjectId = _engineConfiguration.GetKnownSubjectId(subjectGuid);
                _serverManager.RemoveSubject(subjectId);

                _engineConfiguration.RemoveSubject(subjectGuid);
                _engineConfiguration.Save();

                string thumbnailsPath = Common.GetProgramDataPath();
                thumbnailsPath = Path.Combine(thumbnailsPath, "Thumbnails");
                thumbnailsPath = CombineWithinFolder(thumbnailsPath, subjectGuid);
                Directory.Delete(thumbnailsPath, true);
            }
            catch (Exception exc)
            {
                _exceptionLog.LogException(exc);
            }
        }

        /// <summary>
        /// Resolves name under baseFolder and rejects results outside it. The added trailing
        /// separator stops "Thumbnails" from matching a sibling such as "ThumbnailsX". Example:
        /// base "C:\d\Thumbnails" and name "..\x" resolve to "C:\d\x", which lacks the prefix
        /// "C:\d\Thumbnails\", so it throws. An empty base means the current directory. The
        /// comparison ignores case.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string name)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, name));
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The path must stay inside its base folder.", "name");
            }
            return fullPath;
        }

        /// <summary>
        /// A single Level serves as both the confidence and the quality threshold.
        /// </summary>
        private class NBiometricEnginePreset
        {
            public readonly int Level;
            public readonly string Description;

            private NBiometricEnginePreset(int level, string description)
            {
                this.Level = level;
                this.Description = description;
            }

            /// <summary>
            /// Each getter returns a new instance.
            /// </summary>
            public static NBiometricEnginePreset Normal
            {
                get { return new NBiometricEnginePreset(50, "normal"); }
            }

            public static NBiometricEnginePreset Average
            {
                get { return new NBiometricEnginePreset(20, "acceptable"); }
            }
        }

        private class NBiometricEnginePresets
        {
            /// <summary>
            /// The caller owns and disposes the returned engine. Thumbnails are created 64 wide,
            /// roll and yaw are capped at 20, and the minimal inter-ocular distance is 100.
            /// </summary>
            public static NBiometricEngine CreateDefaultEngine()
            {
                NBiometricEngine result = new NBiometricEngine();
                result.Initialize();
                result.FacesCreateThumbnailImage = true;
                result.FacesThumbnailImageWidth = 64;
                result.FacesMaximalRoll = 20;
                result.FacesMaximalYaw = 20;
                result.FacesMinimalInterOcularDistance = 100;
                return result;
            }

            public static void ApplyPreset(NBiometricEngine biometricEngine, NBiometricEnginePreset preset)
            {
                // The byte cast keeps only the low 8 bits. The levels 50 and 20 fit unchanged.
                biometricEngine.FacesConfidenceThreshold = (byte)preset.Level;
                biometricEngine.FacesQualityThreshold = (byte)preset.Level;
            }

            public static NBiometricEnginePreset[] Presets
            {
                // The order matters: callers stop at the first preset that succeeds, so the
                // stricter one comes first.
                get { return new NBiometricEnginePreset[] { NBiometricEnginePreset.Normal, NBiometricEnginePreset.Average }; }
            }
        }
    }
}

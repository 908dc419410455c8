using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace FaceRecognitionService.Html
{
    /// <summary>
    /// Subject pages: the subject list, one subject's form with its photos, the tag list and a
    /// camera's live view. Forms post multipart/form-data; the pressed button is the "command" field.
    /// </summary>
    public partial class HtmlController
    {
        private const uint SubjectsPerPage = 10;

        [HttpGet]
        public HttpResponseMessage Subjects(uint page = 0, string search = null)
        {
            return View("Subjects", new SubjectsViewModel(_configuration, page, SubjectsPerPage, search, GetLicenseInfo()));
        }

        [HttpGet]
        public HttpResponseMessage Subject(string guid = null)
        {
            KnownSubject knownSubject = string.IsNullOrEmpty(guid) ? null : _configuration.FindSubjectByGuid(guid);
            return View("Subject", new SubjectViewModel(knownSubject ?? new KnownSubject(), knownSubject == null ? SubjectViewModelAction.Add : SubjectViewModelAction.Edit,
                _configuration.Tags, GetLicenseInfo()));
        }

        /// <summary>
        /// "verify" checks the new photos and shows the form again, "save" stores the subject
        /// (only its recognized faces), "remove" deletes it. Kept faces come back as the checked
        /// "persisted" (stored thumbnails) and "uploaded" (files in Uploads) boxes, new ones as "photo".
        /// </summary>
        [HttpPost, ActionName("Subject")]
        public async Task<HttpResponseMessage> PostSubject()
        {
            List<HttpContent> parts = await ReadMultipart();
            string command = FormField(parts, "command");
            KnownSubject storedSubject = _configuration.FindSubjectByGuid(FormField(parts, "guid"));
            if (command == "remove")
            {
                if (storedSubject != null)
                {
                    _faceManager.RemoveSubject(storedSubject.Guid);
                }
                return RedirectTo("Subjects");
            }

            KnownSubject knownSubject = new KnownSubject() { Id = FormField(parts, "id").Trim() };
            if (_configuration.FindTagByGuid(FormField(parts, "tag")) != null)
            {
                knownSubject.Tag = FormField(parts, "tag");
            }
            if (storedSubject != null)
            {
                knownSubject.Guid = storedSubject.Guid;
            }
            foreach (HttpContent part in parts)
            {
                string name = part.Headers.ContentDisposition.Name.Trim('"');
                if (name == "persisted" && storedSubject != null)
                {
                    string thumbnailFileName = part.ReadAsStringAsync().Result;
                    if (storedSubject.FaceEntries.Exists(faceEntry => faceEntry.ThumbnailFileName == thumbnailFileName))
                    {
                        knownSubject.FaceEntries.Add(new KnownSubject.FaceEntry(thumbnailFileName, true));
                    }
                }
                else if (name == "uploaded")
                {
                    string temporaryFileName = Path.GetFileName(part.ReadAsStringAsync().Result);
                    if (File.Exists(Path.Combine(knownSubject.UploadDirectory, temporaryFileName)))
                    {
                        knownSubject.FaceEntries.Add(new KnownSubject.FaceEntry(temporaryFileName, false));
                    }
                }
                else if (name == "photo")
                {
                    byte[] data = part.ReadAsByteArrayAsync().Result;
                    try
                    {
                        knownSubject.FaceEntries.Add(new KnownSubject.FaceEntry(Image.FromStream(new MemoryStream(data))));
                    }
                    catch (ArgumentException)
                    {
                        // No file chosen or not an image: there is nothing to verify, so it is left out.
                    }
                }
            }

            _faceManager.VerifySubjectFaces(knownSubject);
            SubjectViewModel model = new SubjectViewModel(knownSubject, storedSubject == null ? SubjectViewModelAction.Add : SubjectViewModelAction.Edit,
                _configuration.Tags, GetLicenseInfo());
            if (command != "save" || !model.Validate())
            {
                return View("Subject", model);
            }

            knownSubject.FaceEntries.RemoveAll(faceEntry => !faceEntry.Valid);
            if (storedSubject != null)
            {
                // The edited subject replaces the stored one under the same guid; stored faces that
                // were unchecked lose their thumbnails, the kept ones get their templates back.
                knownSubject.MergeExistingFaces(storedSubject);
                _serverManager.RemoveSubject(storedSubject.Id);
                _configuration.RemoveSubject(storedSubject.Guid);
            }
            _faceManager.AddSubject(knownSubject);
            return RedirectTo("Subjects");
        }

        [HttpGet]
        public HttpResponseMessage TagList()
        {
            return View("TagList", new TagListViewModel(Tag.NewTag, _configuration.Tags));
        }

        /// <summary>
        /// "add" adds a tag with the entered name and colour (#RRGGBB); an empty name or one that is
        /// taken is refused and the form shows what was entered. "remove" removes the tag "guid".
        /// </summary>
        [HttpPost, ActionName("TagList")]
        public async Task<HttpResponseMessage> PostTagList()
        {
            List<HttpContent> parts = await ReadMultipart();
            if (FormField(parts, "command") == "remove")
            {
                Tag removedTag = _configuration.RemoveTag(FormField(parts, "guid"));
                if (removedTag != null)
                {
                    _serverManager.RemoveTag(removedTag);
                    _configuration.Save();
                }
            }
            else
            {
                string tagName = FormField(parts, "name").Trim();
                string tagColor = FormField(parts, "color").TrimStart('#');
                uint color;
                Tag tag = new Tag() { Name = tagName, Color = uint.TryParse(tagColor, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out color) ? color : Tag.NewTag.Color };
                if (tagName.Length == 0 || !_configuration.AddTag(tag))
                {
                    return View("TagList", new TagListViewModel(tagName, tagColor, _configuration.Tags));
                }
                _serverManager.AddTag(tag);
                _configuration.Save();
            }
            return View("TagList", new TagListViewModel(Tag.NewTag, _configuration.Tags, true));
        }

        /// <summary>
        /// The subjects the camera detects now; the page reloads itself.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage LiveView(string camera = "")
        {
            ConfiguredServer configuredServer;
            ConfiguredCamera configuredCamera = _configuration.FindCameraByGuid(camera, out configuredServer);
            DetectedSubject[] detectedSubjects = _faceManager.GetDetectedSubjects(camera);
            HttpResponseMessage response = View("LiveView", new LiveViewViewModel(detectedSubjects, configuredCamera == null ? "" : configuredCamera.Title, camera));
            foreach (DetectedSubject detectedSubject in detectedSubjects ?? new DetectedSubject[0])
            {
                detectedSubject.DestroyThumbnail();
            }
            return response;
        }

        /// <summary>
        /// The parts of a multipart/form-data body, read without blocking a thread; the body is read
        /// into memory first, as parsed straight from the self-host's request stream under Mono the
        /// parts never arrive.
        /// </summary>
        private async Task<List<HttpContent>> ReadMultipart()
        {
            if (!Request.Content.IsMimeMultipartContent())
            {
                return new List<HttpContent>();
            }
            HttpContent content = new ByteArrayContent(await Request.Content.ReadAsByteArrayAsync());
            content.Headers.ContentType = Request.Content.Headers.ContentType;
            return (await content.ReadAsMultipartAsync()).ToList();
        }

        /// <summary>
        /// The text of the first form part with that name, or "" when there is none.
        /// </summary>
        private static string FormField(List<HttpContent> parts, string name)
        {
            HttpContent part = parts.Find(p => p.Headers.ContentDisposition.Name.Trim('"') == name);
            return part == null ? "" : part.ReadAsStringAsync().Result;
        }

        private HttpResponseMessage RedirectTo(string action)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.SeeOther);
            response.Headers.Location = new Uri(Request.RequestUri, "/Html/" + action);
            return response;
        }
    }
}

/*
 * Holds the state of the tag form (name and color text) together with the list of tags to display.
 */
using System.Collections.Generic;

namespace FaceRecognitionService
{
    public class TagListViewModel
    {
        private List<Tag> _tags;

        private string _tagName;
        private string _tagColor;

        private bool _refreshTagList;

        public TagListViewModel(Tag tag, List<Tag> tags, bool refreshTagList = false)
        {
            _tagName = tag.Name;
            // Formats the color as hexadecimal padded to at least six digits; for example, 255
            // becomes 0000FF.
            _tagColor = string.Format("{0:X6}", tag.Color);
            _tags = tags;
            _refreshTagList = refreshTagList;
        }

        /// <summary>
        /// Takes the color text as given and leaves RefreshTagList false.
        /// </summary>
        public TagListViewModel(string tagName, string tagColor, List<Tag> tags)
        {
            _tagName = tagName;
            _tagColor = tagColor;
            _tags = tags;
        }

        public List<Tag> Tags
        {
            get { return _tags; }
        }

        public string TagName
        {
            get { return _tagName; }
        }

        public string TagColor
        {
            get { return _tagColor; }
        }

        public bool RefreshTagList
        {
            get { return _refreshTagList; }
        }
    }
}

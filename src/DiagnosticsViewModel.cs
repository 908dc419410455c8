/*
 * Carries one page of diagnostic messages to a view, with the page number, rows per page and
 * search text that go with it. The license information is passed to the base view model.
 */
using System.Collections.Generic;

namespace FaceRecognitionService
{
    public class DiagnosticsViewModel : ViewModel
    {
        private List<Message> _messages;
        /// <summary>
        /// Unsigned, so a page number or row count can never be negative.
        /// </summary>
        private uint _page;
        private uint _rowsPerPage;
        private string _search;

        public DiagnosticsViewModel(List<Message> messages, uint page, uint rowsPerPage, string search, LicenseInfo licenseInfo)
            : base("Diagnostics", licenseInfo)
        {
            _messages = messages;
            _page = page;
            _rowsPerPage = rowsPerPage;
            _search = search;
        }

        public List<Message> Messages { get { return _messages; } }
        public uint Page { get { return _page; } }
        public uint RowsPerPage { get { return _rowsPerPage; } }
        public string Search { get { return _search; } }
    }
}

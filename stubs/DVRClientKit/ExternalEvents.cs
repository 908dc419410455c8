// Stands in for the client kit's external event classes (COM classes): the event a source reports,
// the recorder's request for stored events with its filters, and the source's registration settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DVRClientKitModule
{
    public class CCkExternalEvent
    {
        public DateTime Time { get; set; }
        public string Target { get; set; }
        public string Event { get; set; }
        public int RowFormatIdentifier { get; set; }
        public object[] TargetEvents { get; set; }
    }

    public class CCkExternalEventRequest
    {
        internal readonly List<CCkExternalEvent> Events = new List<CCkExternalEvent>();
        internal readonly ManualResetEvent Completed = new ManualResetEvent(false);

        public void AddExternalEvent(CCkExternalEvent pEvent) { lock (Events) Events.Add(pEvent); }
        public void RequestCompleted() { Completed.Set(); }
    }

    public class CCkExternalEventRequestFilters
    {
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();

        /// <summary>The names of the filters set, a string[].</summary>
        public object Names { get { return _values.Select(v => v.Key).ToArray(); } }
        public string GetFilterValue(string name) { return _values.FirstOrDefault(v => v.Key == name).Value; }
        public void SetFilterValue(string name, string value)
        {
            _values.RemoveAll(v => v.Key == name);
            _values.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    public class CCkExternalEventSourceConfiguration
    {
        public string Title { get; set; }
        public string Guid { get; set; }
        public CCkExternalEventSourceUiColumns Columns { get; set; }
        public CCkExternalEventFilters Filters { get; set; }
        /// <summary>A string[] of target identifiers.</summary>
        public object Targets { get; set; }
    }

    public class CCkExternalEventSourceUiColumn
    {
        public string Title { get; set; }
        public string EventProperty { get; set; }
    }

    public class CCkExternalEventSourceUiColumns
    {
        internal readonly List<CCkExternalEventSourceUiColumn> Columns = new List<CCkExternalEventSourceUiColumn>();
        public string TimeColumnTitle { get; set; }
        public void AddColumn(CCkExternalEventSourceUiColumn column) { Columns.Add(column); }
    }

    public class CCkExternalEventFilter
    {
        public string Name { get; set; }
    }

    public class CCkExternalEventFilters
    {
        internal readonly List<CCkExternalEventFilter> Filters = new List<CCkExternalEventFilter>();
        public void AddFilter(CCkExternalEventFilter filter) { Filters.Add(filter); }
    }

    public class CCkExternalEventSourceUiColumnFormat
    {
        public int ColumnIndex { get; set; }
        public int BackgroundColor { get; set; }
    }

    public class CCkExternalEventSourceUiRowFormat
    {
        /// <summary>Background colour by column index, copied when a column format is added.</summary>
        public readonly Dictionary<int, int> BackgroundColors = new Dictionary<int, int>();
        public void AddColumnFormat(CCkExternalEventSourceUiColumnFormat format) { BackgroundColors[format.ColumnIndex] = format.BackgroundColor; }
    }
}

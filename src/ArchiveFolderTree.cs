/*
 * Maps a folder hierarchy on disk, root\year\month\day\hour, onto a tree of nodes that can look
 * up, create and delete the folder for a given hour. The year, month and day levels read their
 * numeric subfolders only on first access, keep them in ascending order, and insert each new node
 * in order after creating its folder. Deletions cascade upward: removing the last hour of a day
 * deletes the day, and so on up to the year. MinTime walks the leftmost branch and prunes empty
 * folders to find the oldest stored hour. ArchiveFolderTreeHelpers supplies path trimming,
 * invariant formatting and a Win32 emptiness check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace FaceRecognitionService
{
    /// <summary>
    /// Root of the tree. The node lists below it are caches of the disk state built once, so
    /// folders added or removed outside this class are not seen until a list is rebuilt.
    /// </summary>
    public class ArchiveFolderTree
    {
        /// <summary>
        /// Root folder with trailing separators removed; every node path is built by appending to
        /// this value.
        /// </summary>
        public readonly string Path;

        private IExceptionLog _exceptionLog;
        private List<YearNode> _years;
        /// <summary>
        /// Read-only wrapper over _years handed to callers, while this class inserts and removes
        /// through _years itself. Both fields stay null until Years is first read.
        /// </summary>
        private IList<YearNode> _yearsReadOnly;

        /// <summary>
        /// Set only when the root folder was missing and could not be created. The failure is
        /// logged instead of being thrown from the constructor.
        /// </summary>
        public bool Disabled { get; private set; }

        public ArchiveFolderTree(string fullPath, IExceptionLog exceptionLog)
        {
            _exceptionLog = exceptionLog;

            Path = ArchiveFolderTreeHelpers.RemoveTrailingDirectorySeparator(fullPath);
            // An existing root folder is left untouched; only a missing one is created here.
            if(!System.IO.Directory.Exists(Path))
            {

                try
                {
                    CreateFolder(Path);
                }
                catch(Exception exception)
                {
                    _exceptionLog.LogException(exception);
                    Disabled = true;
                }
                
            }
        }

        public IList<YearNode> Years
        {
            get
            {
                // The first read scans the root for folders named with a year in
                // YearNode.MinAllowedYear..MaxAllowedYear and builds the nodes in ascending order.
                // Later reads return the cached list.
                if(_years == null)
                {
                    List<int> subfolders = GetSortedNumericFolders(Path, YearNode.MinAllowedYear, YearNode.MaxAllowedYear);
                    _years = new List<YearNode>(subfolders.Count);

                    foreach(int subfolder in subfolders)
                        _years.Add(new YearNode(this, subfolder, _exceptionLog));

                    _yearsReadOnly = _years.AsReadOnly();
                }
                return _yearsReadOnly;
            }
        }

        /// <summary>
        /// Linear search over the cached years that returns null when the year is absent. Reading
        /// Years here also triggers the first disk scan.
        /// </summary>
        public YearNode FindYear(int year)
        {
            return Years.FirstOrDefault(yearNode => yearNode.Year == year);
        }

        /// <summary>
        /// Walks year, month, day and hour in turn and returns null at the first missing level, so
        /// it never creates folders.
        /// </summary>
        public HourNode FindHour(DateTime date)
        {
            YearNode yearNode = FindYear(date.Year);
            if(yearNode == null) return null;

            MonthNode monthNode = yearNode.FindMonth(date.Month);
            if(monthNode == null) return null;

            DayNode dayNode = monthNode.FindDay(date.Day);
            if(dayNode == null) return null;

            return dayNode.FindHour(date.Hour);
        }

        /// <summary>
        /// Reuses as much of the existing branch as it can and creates only the missing levels,
        /// with each Add creating its folder on disk. For example, if the month exists but has no
        /// folder for the requested day, the day and then the hour are added beneath the existing
        /// month. Exceptions from folder creation propagate to the caller.
        /// </summary>
        public HourNode FindOrCreateHour(DateTime time)
        {
            YearNode yearNode = FindYear(time.Year);
            if(yearNode == null)
                return AddYear(time.Year).AddMonth(time.Month).AddDay(time.Day).AddHour(time.Hour);

            MonthNode monthNode = yearNode.FindMonth(time.Month);
            if(monthNode == null)
                return yearNode.AddMonth(time.Month).AddDay(time.Day).AddHour(time.Hour);

            DayNode dayNode = monthNode.FindDay(time.Day);
            if(dayNode == null)
                return monthNode.AddDay(time.Day).AddHour(time.Hour);

            HourNode hourNode = dayNode.FindHour(time.Hour);
            if(hourNode == null)
                return dayNode.AddHour(time.Hour);

            return hourNode;
        }

        /// <summary>
        /// Returns the start of the oldest hour that still holds content, with minute and second
        /// set to zero, or DateTime.MaxValue when no years remain. Each pass looks at the first,
        /// smallest node on every level. An empty level is deleted and the loop restarts from the
        /// root, because a deletion can cascade upward and change Years[0].
        /// </summary>
        public DateTime MinTime
        {
            get
            {
                DateTime time;
                for(;;)
                {
                    if(Years.Count == 0)
                        return DateTime.MaxValue;

                    YearNode yearNode = Years[0];
                    if(yearNode.Months.Count == 0)
                    {
                        DeleteYear(yearNode.Year);
                        continue;
                    }

                    MonthNode monthNode = yearNode.Months[0];
                    if(monthNode.Days.Count == 0)
                    {
                        yearNode.DeleteMonth(monthNode.Month);
                        continue;
                    }

                    DayNode dayNode = monthNode.Days[0];
                    if(dayNode.Hours.Count == 0)
                    {
                        monthNode.DeleteDay(dayNode.Day);
                        continue;
                    }

                    HourNode hourNode = dayNode.Hours[0];
                    // An empty hour is skipped only if DeleteHour really removed it. If its folder
                    // survives, this hour's time is returned, so the loop cannot spin on it. An
                    // hour whose emptiness check fails counts as not empty and is returned too.
                    if(hourNode.IsEmpty && dayNode.DeleteHour(hourNode.Hour))
                        continue;

                    time = new DateTime(yearNode.Year, monthNode.Month, dayNode.Day, hourNode.Hour, 0, 0);
                    break;
                }
                return time;
            }
        }

        /// <exception cref="IOException"/>
        /// <exception cref="System.ApplicationException"/>
        public YearNode AddYear(int year)
        {
            // Scans backward from the end to find the insertion point that keeps the years
            // ascending. With 2010, 2012, 2014 and year 2011, the scan passes 2014 and 2012 and
            // stops at 2010, giving position 1. Reading Years first also makes sure _years is
            // loaded before the Insert below.
            int position = Years.Count;
            while(position > 0)
            {
                if(Years[position - 1].Year < year)
                    break;

                // A duplicate is rejected before any folder is created.
                if(Years[position - 1].Year == year)
                    throw new System.ApplicationException("Such year already exists: " + year);

                position--;
            }

            YearNode yearNode = new YearNode(this, year, _exceptionLog);
            // The folder is created before the node is inserted, so if CreateFolder throws, the
            // list stays unchanged.
            CreateFolder(yearNode.Path);

            _years.Insert(position, yearNode);

            // When the new year lands at either end of a list of three or more, the year next to
            // it drops its cached months, which are read from disk again on the next access.
            // Adding 2012 to 2010, 2011 gives position 2, the last index, so 2011 is cleared.
            if(_years.Count >= 3)
            {
                if(position == 0)
                    _years[position + 1].CleanupMemory();
                else if(position == _years.Count - 1)
                    _years[position - 1].CleanupMemory();
            }

            return yearNode;
        }

        /// <summary>
        /// Removes the node even if deleting its folder failed, because TryDeleteFolder only logs
        /// errors. Throws if the year is not in the list.
        /// </summary>
        public void DeleteYear(int year)
        {
            for(int i = 0; i < Years.Count; ++i)
                if(Years[i].Year == year)
                {
                    TryDeleteFolder(Years[i].Path, _exceptionLog);

                    _years.RemoveAt(i);
                    return;
                }

            throw new System.ApplicationException("Year not found: " + year);
        }

        /// <summary>
        /// Returns, in ascending order, the numbers of the immediate subfolders whose names parse
        /// as integers within min..max inclusive. All other folders are ignored.
        /// Directory.GetDirectories throws when the path does not exist, and that exception
        /// surfaces through the node lists that call this method.
        /// </summary>
        public static List<int> GetSortedNumericFolders(string path, int min, int max)
        {
            List<int> result = new List<int>();
            string[] directories = System.IO.Directory.GetDirectories(path);
            foreach(string fullFolder in directories)
            {
                string folder = System.IO.Path.GetFileName(fullFolder);
                int number;
                if(int.TryParse(folder, out number))
                    if(number >= min && number <= max)
                        result.Add(number);
            }
            result.Sort();

            return result;
        }

        /// <exception cref="IOException"/>
        public static void CreateFolder(string path)
        {
            DirectoryInfo directoryInfo = System.IO.Directory.CreateDirectory(path); // Throws IOException
            // CreateDirectory also succeeds when the folder already exists. Either way, the
            // NotContentIndexed attribute is added so the Windows content indexer skips the
            // folder.
            directoryInfo.Attributes |= System.IO.FileAttributes.NotContentIndexed;
        }

        /// <summary>
        /// Deletes the folder and everything under it. Failures are logged and swallowed, so a
        /// caller that needs to know the folder is gone must check the disk itself, as DeleteHour
        /// does.
        /// </summary>
        public static void TryDeleteFolder(string path, IExceptionLog exceptionLog)
        {
            try
            {
                System.IO.Directory.Delete(path, true);
            }
            catch(Exception exception)
            {
                exceptionLog.LogException(exception);
            }
        }
    }

    /// <summary>
    /// One year folder under the tree root. Its list of months is a lazily loaded cache that
    /// CleanupMemory can discard.
    /// </summary>
    public class YearNode
    {
        public const int MinAllowedYear = 2009;
        public const int MaxAllowedYear = 2099;

        public readonly int Year;
        public readonly ArchiveFolderTree Parent;

        private IExceptionLog _exceptionLog;
        private List<MonthNode> _months;
        private IList<MonthNode> _monthsReadOnly;

        public string Path
        {
            // Rebuilt on each read from the parent path: root C:\Archive and year 2015 give
            // C:\Archive\2015.
            get { return ArchiveFolderTreeHelpers.FormatInvariant("{0}\\{1}", Parent.Path, Year.ToString(CultureInfo.InvariantCulture)); }
        }

        public YearNode(ArchiveFolderTree parent, int year, IExceptionLog exceptionLog)
        {
            if(parent == null)
                throw new ArgumentNullException("parent");

            // Same year range that ArchiveFolderTree.Years passes to the folder scan, so every
            // year folder the scan accepts can become a node.
            if(year < MinAllowedYear || year > MaxAllowedYear)
                throw new ArgumentOutOfRangeException("year");

            Parent = parent;
            Year = year;
            _exceptionLog = exceptionLog;
        }

        public IList<MonthNode> Months
        {
            get
            {
                // Same lazy scan as ArchiveFolderTree.Years, limited to folders 1..12; it runs
                // again after CleanupMemory.
                if(_months == null)
                {
                    List<int> subfolders = ArchiveFolderTree.GetSortedNumericFolders(Path, MonthNode.MinAllowedMonth, MonthNode.MaxAllowedMonth);
                    _months = new List<MonthNode>(subfolders.Count);

                    foreach(int subfolder in subfolders)
                        _months.Add(new MonthNode(this, subfolder, _exceptionLog));

                    _monthsReadOnly = _months.AsReadOnly();
                }
                return _monthsReadOnly;
            }
        }

        public MonthNode FindMonth(int month)
        {
            return Months.FirstOrDefault(monthsNode => monthsNode.Month == month);
        }

        /// <exception cref="ArgumentException"/>
        /// <exception cref="IOException"/>
        /// <exception cref="System.ApplicationException"/>
        public MonthNode AddMonth(int month)
        {
            // Same backward insertion scan as AddYear, but no neighbour cache is cleared at this
            // level.
            int position = Months.Count;
            while(position > 0)
            {
                if(Months[position - 1].Month < month)
                    break;

                if(Months[position - 1].Month == month)
                    throw new System.ApplicationException("Such month already exists: " + month);

                position--;
            }

            MonthNode monthNode = new MonthNode(this, month, _exceptionLog);
            ArchiveFolderTree.CreateFolder(monthNode.Path);

            _months.Insert(position, monthNode);

            return monthNode;
        }

        /// <summary>
        /// Deleting the last month also asks the parent to delete this year, which takes this node
        /// out of the tree.
        /// </summary>
        public void DeleteMonth(int month)
        {
            for(int i = 0; i < Months.Count; ++i)
                if(Months[i].Month == month)
                {
                    ArchiveFolderTree.TryDeleteFolder(Months[i].Path, _exceptionLog);

                    _months.RemoveAt(i);
                    if(Months.Count == 0)
                        Parent.DeleteYear(Year);
                    return;
                }

            throw new System.ApplicationException("Month not found: " + month);
        }

        /// <summary>
        /// Drops the cached months and their subtrees, so the next Months read rescans the disk and
        /// builds fresh nodes.
        /// </summary>
        public void CleanupMemory()
        {
            _months = null;
            _monthsReadOnly = null;
        }
    }

    public class MonthNode
    {
        public const int MinAllowedMonth = 1;
        public const int MaxAllowedMonth = 12;

        public readonly int Month; // 1..12
        public readonly YearNode Parent;

        private IExceptionLog _exceptionLog;
        private List<DayNode> _days;
        private IList<DayNode> _daysReadOnly;

        public string Path
        {
            // Built from the root path instead of Parent.Path, with the same result, for example
            // C:\Archive\2015\3; the numbers are not zero-padded.
            get { return ArchiveFolderTreeHelpers.FormatInvariant("{0}\\{1}\\{2}", Parent.Parent.Path, Parent.Year.ToString(CultureInfo.InvariantCulture), Month.ToString(CultureInfo.InvariantCulture)); }
        }

        public MonthNode(YearNode parent, int month, IExceptionLog exceptionLog)
        {
            if(parent == null)
                throw new ArgumentNullException("parent");

            if(month < MinAllowedMonth || month > MaxAllowedMonth)
                throw new ArgumentOutOfRangeException("month");

            _exceptionLog = exceptionLog;
            Parent = parent;
            Month = month;
        }

        public IList<DayNode> Days
        {
            get
            {
                if(_days == null)
                {
                    // The upper bound depends on both month and year, so a folder named 30 under
                    // month 2 is skipped.
                    List<int> subfolders = ArchiveFolderTree.GetSortedNumericFolders(Path, DayNode.MinAllowedDay, DayNode.MaxAllowedDay(Month, Parent.Year));
                    _days = new List<DayNode>(subfolders.Count);

                    foreach(int subfolder in subfolders)
                        _days.Add(new DayNode(this, subfolder, _exceptionLog));

                    _daysReadOnly = _days.AsReadOnly();
                }
                return _daysReadOnly;
            }
        }

        public DayNode FindDay(int day)
        {
            return Days.FirstOrDefault(daysNode => daysNode.Day == day);
        }

        /// <exception cref="ArgumentException"/>
        /// <exception cref="IOException"/>
        /// <exception cref="System.ApplicationException"/>
        public DayNode AddDay(int day)
        {
            int position = Days.Count;
            while(position > 0)
            {
                if(Days[position - 1].Day < day)
                    break;

                if(Days[position - 1].Day == day)
                    throw new System.ApplicationException("Such day already exists: " + day);

                position--;
            }

            // A day past the length of the month makes the DayNode constructor throw
            // ArgumentOutOfRangeException before any folder is created.
            DayNode dayNode = new DayNode(this, day, _exceptionLog);
            ArchiveFolderTree.CreateFolder(dayNode.Path);

            _days.Insert(position, dayNode);

            return dayNode;
        }

        public void DeleteDay(int day)
        {
            for(int i = 0; i < Days.Count; ++i)
                if(Days[i].Day == day)
                {
                    ArchiveFolderTree.TryDeleteFolder(Days[i].Path, _exceptionLog);

                    _days.RemoveAt(i);
                    // Emptying the month cascades up through DeleteMonth, possibly as far as
                    // DeleteYear.
                    if(_days.Count == 0)
                        Parent.DeleteMonth(Month);
                    return;
                }

            throw new System.ApplicationException("Day not found: " + day);
        }
    }

    public class DayNode
    {
        public const int MinAllowedDay = 1;
        public readonly int Day; // 1..31
        public readonly MonthNode Parent;

        private IExceptionLog _exceptionLog;
        private List<HourNode> _hours;
        private IList<HourNode> _hoursReadOnly;

        /// <summary>
        /// Uses DateTime.DaysInMonth, so leap years count: month 2 gives 29 for 2012 and 28 for
        /// 2013.
        /// </summary>
        public static int MaxAllowedDay(int month, int year)
        {
            return DateTime.DaysInMonth(year, month);
        }

        public string Path
        {
            get { return ArchiveFolderTreeHelpers.FormatInvariant("{0}\\{1}\\{2}\\{3}", Parent.Parent.Parent.Path, Parent.Parent.Year.ToString(CultureInfo.InvariantCulture), Parent.Month.ToString(CultureInfo.InvariantCulture), Day.ToString(CultureInfo.InvariantCulture)); }
        }

        public DayNode(MonthNode parent, int day, IExceptionLog exceptionLog)
        {
            if(parent == null)
                throw new ArgumentNullException("parent");

            if(day < MinAllowedDay || day > MaxAllowedDay(parent.Month, parent.Parent.Year))
                throw new ArgumentOutOfRangeException("day");

            _exceptionLog = exceptionLog;
            Parent = parent;
            Day = day;
        }

        public IList<HourNode> Hours
        {
            get
            {
                if(_hours == null)
                {
                    // Hour folders are the leaves; their contents are examined only through
                    // HourNode.IsEmpty.
                    List<int> subfolders = ArchiveFolderTree.GetSortedNumericFolders(Path, HourNode.MinAllowedHour, HourNode.MaxAllowedHour);
                    _hours = new List<HourNode>(subfolders.Count);

                    foreach(int subfolder in subfolders)
                        _hours.Add(new HourNode(this, subfolder, _exceptionLog));

                    _hoursReadOnly = _hours.AsReadOnly();
                }
                return _hoursReadOnly;
            }
        }

        public HourNode FindHour(int hour)
        {
            return Hours.FirstOrDefault(hoursNode => hoursNode.Hour == hour);
        }

        /// <exception cref="ArgumentException"/>
        /// <exception cref="IOException"/>
        /// <exception cref="System.ApplicationException"/>
        public HourNode AddHour(int hour)
        {
            int position = Hours.Count;
            while(position > 0)
            {
                if(Hours[position - 1].Hour < hour)
                    break;

                if(Hours[position - 1].Hour == hour)
                    throw new System.ApplicationException("Such hour already exists: " + hour);

                position--;
            }

            HourNode hourNode = new HourNode(this, hour, _exceptionLog);
            ArchiveFolderTree.CreateFolder(hourNode.Path);

            _hours.Insert(position, hourNode);

            return hourNode;
        }

        /// <summary>
        /// Unlike the other Delete methods, this one checks the disk after deleting. If the folder
        /// still exists, the node stays and false is returned, so MinTime and FrameArchiveManager
        /// stop instead of retrying the same hour. On success, emptying the day cascades upward.
        /// </summary>
        public bool DeleteHour(int hour)
        {
            for(int i = 0; i < Hours.Count; ++i)
                if(Hours[i].Hour == hour)
                {
                    ArchiveFolderTree.TryDeleteFolder(Hours[i].Path, _exceptionLog);
                    if(Directory.Exists(Hours[i].Path))
                        return false;

                    _hours.RemoveAt(i);
                    if(_hours.Count == 0)
                        Parent.DeleteDay(Day);
                    return true;
                }

            throw new System.ApplicationException("Hour not found: " + hour);
        }
    }

    public class HourNode
    {
        public const int MinAllowedHour = 0;
        public const int MaxAllowedHour = 23;

        public readonly int Hour; // 0..23
        public readonly DayNode Parent;

        private IExceptionLog _exceptionLog;

        public string Path
        {
            get { return ArchiveFolderTreeHelpers.FormatInvariant("{0}\\{1}\\{2}\\{3}\\{4}", Parent.Parent.Parent.Parent.Path, Parent.Parent.Parent.Year.ToString(CultureInfo.InvariantCulture), Parent.Parent.Month.ToString(CultureInfo.InvariantCulture), Parent.Day.ToString(CultureInfo.InvariantCulture), Hour.ToString(CultureInfo.InvariantCulture)); }
        }

        public HourNode(DayNode parent, int hour, IExceptionLog exceptionLog)
        {
            if(parent == null)
                throw new ArgumentNullException("parent");

            if(hour < MinAllowedHour || hour > MaxAllowedHour)
                throw new ArgumentOutOfRangeException("hour");

            _exceptionLog = exceptionLog;
            Parent = parent;
            Hour = hour;
        }

        /// <summary>
        /// Any error, such as a missing folder, is logged and reported as not empty, so MinTime
        /// treats the hour as holding data instead of deleting it.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                try
                {
                    return ArchiveFolderTreeHelpers.IsDirectoryEmptyFast(Path); // May throw
                }
                catch(Exception exception)
                {
                    _exceptionLog.LogException(exception);
                    return false;
                }
            }
        }
    }

    static class ArchiveFolderTreeHelpers
    {
        /// <summary>
        /// The -1 handle that FindFirstFile returns on failure.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Managed mirror of the Win32 WIN32_FIND_DATA structure. Field order and the fixed-size
        /// inline strings must match the native layout, and CharSet.Auto matches the imports below,
        /// so both sides use the same character width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll")]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Extension method on the format string. The invariant culture keeps the numbers in paths
        /// free of locale-specific formatting.
        /// </summary>
        public static string FormatInvariant(this string format, params object[] args)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Stops at the first entry other than . and .., so a large directory is not listed in
        /// full. Throws when the path is empty or missing, or when the search cannot start.
        /// </summary>
        public static bool IsDirectoryEmptyFast(string path)
        {
            if(string.IsNullOrEmpty(path))
                throw new ArgumentNullException(path);

            if(!Directory.Exists(path))
                throw new DirectoryNotFoundException();

            // Appends a wildcard so that FindFirstFile lists the contents of the directory:
            // C:\Archive\2015\3\7\14 becomes C:\Archive\2015\3\7\14\*.
            if(path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += "*";
            else
                path += Path.DirectorySeparatorChar + "*";

            WIN32_FIND_DATA winFindData;
            IntPtr hFind = FindFirstFile(path, out winFindData);
            // On failure, the last Win32 error is attached as the inner exception.
            if(hFind == INVALID_HANDLE_VALUE)
                throw new ApplicationException("Failed to get directory first file",
                    Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
            try
            {
                bool isEmpty = true;
                // A do-while because FindFirstFile has already returned the first entry. The loop
                // ends once a real entry is seen or FindNextFile reports no more entries, and the
                // finally block then closes the handle.
                do
                {
                    if(winFindData.cFileName != "." && winFindData.cFileName != "..")
                        isEmpty = false;
                } while(isEmpty && FindNextFile(hFind, out winFindData));

                return isEmpty;
            }
            finally
            {
                FindClose(hFind);
            }
        }

        public static string RemoveTrailingDirectorySeparator(string path)
        {
            // The first separator marks the root; a path without one is returned unchanged.
            int driveSeparatorPos = path.IndexOf(Path.DirectorySeparatorChar);
            if(driveSeparatorPos < 0)
                return path;

            int pos = path.Length - 1;
            for(; pos >= 0; --pos)
                if(path[pos] != Path.DirectorySeparatorChar)
                    break;
            // Keeps the separator right after a drive. For C:\\ the scan backs up to index 1, and
            // since 1 + 1 equals the first separator's index 2, C:\ is returned. For C:\Archive\
            // the scan stops at index 8, giving C:\Archive.
            if(pos + 1 == driveSeparatorPos)
                return path.Substring(0, pos + 2);
            else if(pos < path.Length - 1)
                return path.Substring(0, pos + 1);

            return path;
        }
    }
}

/*
 * COM interface for an external event source: it receives events through OnExternalEvent, exposes
 * a Guid, and offers add and remove calls for targets, UI row formats and target events. ComImport
 * with the Guid binds it to the native interface, and each DispId fixes the dispatch number used
 * for late-bound calls.
 */
using System.Runtime.InteropServices;

namespace DVRClientKitModule
{
    [ComImport]
    [Guid("5D4E4F7D-BB3B-4801-8322-455052E976DE")]
    [TypeIdentifier]
    public interface ICkExternalEventSource
    {
        [DispId(1)]
        void OnExternalEvent([In, MarshalAs(UnmanagedType.Interface)] CCkExternalEvent pExternalEvent);

        string Guid
        {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(4)]
        void AddTarget([In, MarshalAs(UnmanagedType.BStr)] string sTarget);

        [DispId(5)]
        void RemoveTarget([In, MarshalAs(UnmanagedType.BStr)] string sTarget);

        [DispId(6)]
        uint AddRowFormat([In, MarshalAs(UnmanagedType.Interface)] CCkExternalEventSourceUiRowFormat pRowFormat);

        [DispId(7)]
        void RemoveRowFormat([In] int nRowFormatIdentifier);

        [DispId(8)]
        void AddTargetEvent([In, MarshalAs(UnmanagedType.BStr)] string sTargetEventTitle, [In, MarshalAs(UnmanagedType.BStr)] string sTargetEventIdentifier);

        [DispId(9)]
        void RemoveTargetEvent([In, MarshalAs(UnmanagedType.BStr)] string sTargetEventIdentifier);
    }
}

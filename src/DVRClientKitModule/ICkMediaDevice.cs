/*
 * COM interface to a media device, offering an identifier, a Guid, a title that can be read and
 * set, an Enabled flag, and calls to start and stop live view.
 */
using System.Runtime.InteropServices;

namespace DVRClientKitModule
{
    [ComImport]
    [TypeIdentifier]
    [Guid("60CD80D0-E779-48D9-8703-52BE7EBB5AA9")]
    public interface ICkMediaDevice
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetIdentifier();

        [DispId(3)]
        void StartLiveView();

        [DispId(4)]
        void StopLiveView();

        string Title
        {
            // Getter and setter share DispId 5, as a COM property's get and put do.
            [DispId(5)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(5)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        bool Enabled
        {
            [DispId(15)]
            get;
        }

        string Guid
        {
            [DispId(100)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}

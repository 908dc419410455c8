/*
 * Read-only COM view of one media sample: its timestamp, whether it is a key frame, and its
 * payload as a byte count plus a raw unmanaged pointer that managed code must copy from itself.
 */
using System;
using System.Runtime.InteropServices;

namespace DVRClientKitModule
{
    [ComImport]
    [Guid("D6A657D2-11E4-46E2-95BF-D400CA15C1EA")]
    [TypeIdentifier]
    public interface ICkSample
    {
        DateTime Time
        {
            [DispId(2)]
            get;
        }

        bool IsKeyFrame
        {
            [DispId(3)]
            get;
        }

        uint Size
        {
            [DispId(4)]
            get;
        }

        IntPtr Data
        {
            [DispId(5)]
            get;
        }
    }
}

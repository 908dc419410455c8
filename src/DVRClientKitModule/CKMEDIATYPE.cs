/*
 * Media format codes exchanged with the DVR client kit COM component. Negative values mark unknown
 * or unsupported formats, zero means empty, and the rest name raw video, compressed video and
 * audio encodings. TypeIdentifier makes this an embedded interop type matched by the given scope
 * and name.
 */
using System.Runtime.InteropServices;

namespace DVRClientKitModule
{
    [TypeIdentifier("cd87ecbc-71ba-4372-aaaf-093456bd78cc", "DVRClientKitModule.CKMEDIATYPE")]
    public enum CKMEDIATYPE
    {
        CKMEDIATYPE_UNKNOWN = -2, // 0xFFFFFFFE
        CKMEDIATYPE_UNSUPPORTED = -1, // 0xFFFFFFFF
        CKMEDIATYPE_EMPTY = 0,
        CKMEDIATYPE_YUY2 = 1,
        CKMEDIATYPE_YV12 = 2,
        CKMEDIATYPE_GRAYSCALE = 3,
        CKMEDIATYPE_RGB24 = 4,
        CKMEDIATYPE_JPEG = 5,
        CKMEDIATYPE_MPEG4 = 6,
        CKMEDIATYPE_H264 = 7,
        CKMEDIATYPE_MPEG2 = 8,
        CKMEDIATYPE_MXPEG = 9,
        CKMEDIATYPE_PCM = 10, // 0x0000000A
        CKMEDIATYPE_PCMU = 11, // 0x0000000B
        CKMEDIATYPE_PCMA = 12, // 0x0000000C
        CKMEDIATYPE_RGB32 = 13, // 0x0000000D
    }
}

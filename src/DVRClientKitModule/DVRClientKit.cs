/*
 * Declares the COM interop surface of a DVR client kit. ICkServer carries connection settings
 * (host, user name, password, auto-reconnect, custom title), a Connect call, media device listing
 * and methods to register, connect, check and unregister external event sources. The delegates
 * describe handlers for connecting, connected, disconnected and sample events. Every type carries
 * TypeIdentifier, so the runtime can treat it as equivalent to the same type declared in the COM
 * library's interop assembly.
 */
namespace DVRClientKitModule
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID identifies the COM interface. The DispId values name the members for dispatch
    /// calls, so they must keep matching the type library.
    /// </summary>
    [TypeIdentifier, Guid("4C233440-3904-406C-9C82-FAE795CC3B30"), ComImport]
    public interface ICkServer
    {
        [DispId(2)]
        string Host
        {
            // Strings cross the COM boundary as BSTR in both directions.
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(2)]
            get;
            [param: In, MarshalAs(UnmanagedType.BStr)]
            [DispId(2)]
            set;
        }

        [DispId(3)]
        string UserName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(3)]
            get;
            [param: In, MarshalAs(UnmanagedType.BStr)]
            [DispId(3)]
            set;
        }

        [DispId(4)]
        string UserPassword
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(4)]
            get;
            [param: In, MarshalAs(UnmanagedType.BStr)]
            [DispId(4)]
            set;
        }

        [DispId(5)]
        void Connect();
        [DispId(8)]
        bool AutoReconnect
        {
            [DispId(8)]
            get;
            [param: In]
            [DispId(8)]
            set;
        }

        [DispId(9)]
        string CustomTitle
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(9)]
            get;
            [param: In, MarshalAs(UnmanagedType.BStr)]
            [DispId(9)]
            set;
        }
        /// <summary>
        /// UnmanagedType.Struct on an object return marshals a COM VARIANT, so the caller gets a
        /// boxed value whose runtime type depends on what the server returns.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(11)]
        object GetMediaDevices();
        /// <summary>
        /// Returns a BSTR string; the three methods below each take a string parameter named sGuid.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(56)]
        string RegisterExternalEventSource([In, MarshalAs(UnmanagedType.Interface)] CCkExternalEventSourceConfiguration pConfiguration);
        [DispId(57)]
        void UnregisterExternalEventSource([In, MarshalAs(UnmanagedType.BStr)] string sGuid);
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(58)]
        ICkExternalEventSource ConnectExternalEventSource([In, MarshalAs(UnmanagedType.BStr)] string sGuid);
        [DispId(59)]
        bool IsExternalEventSourceRegistered([In, MarshalAs(UnmanagedType.BStr)] string sGuid);
    }

    /// <summary>
    /// Each TypeIdentifier pairs a scope GUID with the full type name, which lets the runtime match
    /// this delegate to the equivalent event handler type.
    /// </summary>
    [TypeIdentifier("cd87ecbc-71ba-4372-aaaf-093456bd78cc", "DVRClientKitModule._DVRClientKitEvents_OnServerDisconnectedEventHandler")]
    public delegate void _DVRClientKitEvents_OnServerDisconnectedEventHandler([In, MarshalAs(UnmanagedType.Interface)] ICkServer pServer, [In] int nConnectionResult);
    [TypeIdentifier("cd87ecbc-71ba-4372-aaaf-093456bd78cc", "DVRClientKitModule._DVRClientKitEvents_OnSampleEventHandler")]
    public delegate void _DVRClientKitEvents_OnSampleEventHandler([In, MarshalAs(UnmanagedType.Interface)] ICkMediaDevice pMediaDevice, [In, MarshalAs(UnmanagedType.Interface)] ICkSample pSample);
    [TypeIdentifier("cd87ecbc-71ba-4372-aaaf-093456bd78cc", "DVRClientKitModule._DVRClientKitEvents_OnServerConnectedEventHandler")]
    public delegate void _DVRClientKitEvents_OnServerConnectedEventHandler([In, MarshalAs(UnmanagedType.Interface)] ICkServer pServer, [In] int nStatus);

    [TypeIdentifier("cd87ecbc-71ba-4372-aaaf-093456bd78cc", "DVRClientKitModule._DVRClientKitEvents_OnServerConnectingEventHandler")]
    public delegate void _DVRClientKitEvents_OnServerConnectingEventHandler([In, MarshalAs(UnmanagedType.Interface)] ICkServer pServer);

}

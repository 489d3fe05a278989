/*
 * Mirrors Native Wifi structures and declares the wlanapi.dll functions for listing adapters,
 * scanning, reading access points and networks, querying the current connection and connecting.
 * All functions but WlanFreeMemory report a Win32 error code, zero on success, rather than
 * throwing. A client handle from WlanOpenHandle goes into every other call, each block those calls
 * return through an out pointer is released with WlanFreeMemory, and WlanCloseHandle ends the
 * session. The structs are marshaled by position, so field order, field types and fixed array
 * sizes must match the native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace WifiSpotSelector
{
    /// <summary>
    /// The Unicode char set makes the 256-character ByValTStr an inline WCHAR buffer, so it fixes
    /// where isState sits and how large each entry is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WLAN_INTERFACE_INFO
    {
        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strInterfaceDescription;

        public WLAN_INTERFACE_STATE isState;
    }

    /// <summary>
    /// One access point as returned by WlanGetNetworkBssList; lRssi is in dBm, uLinkQuality runs 0
    /// to 100 and ulChCenterFrequency is in kHz, e.g. 2412000 for channel 1 on 2.4 GHz.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WLAN_BSS_ENTRY
    {
        public DOT11_SSID dot11Ssid;
        public uint uPhyId;

        /// <summary>
        /// Six raw MAC bytes held inline, so the entry keeps its native size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] dot11Bssid;

        public DOT11_BSS_TYPE dot11BssType;
        public DOT11_PHY_TYPE dot11BssPhyType;
        public int lRssi;
        public uint uLinkQuality;
        public byte bInRegDomain;
        public ushort usBeaconPeriod;
        public ulong ullTimestamp;
        public ulong ullHostTimestamp;
        public ushort usCapabilityInformation;
        public uint ulChCenterFrequency;
        public uint uRateSetLength;

        /// <summary>
        /// Fixed at 126 slots so ulIeOffset and ulIeSize land at their native offsets;
        /// uRateSetLength says how much of it is filled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
        public ushort[] usRateSet;

        /// <summary>
        /// The information elements start ulIeOffset bytes after the start of this entry and span
        /// ulIeSize bytes.
        /// </summary>
        public uint ulIeOffset;
        public uint ulIeSize;
    }

    /// <summary>
    /// One network as returned by WlanGetAvailableNetworkList; wlanSignalQuality runs 0 to 100, and
    /// several entries can share one SSID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WLAN_AVAILABLE_NETWORK
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;

        public DOT11_SSID dot11Ssid;
        public DOT11_BSS_TYPE dot11BssType;
        public uint uNumberOfBssids;
        public int bNetworkConnectable;
        public uint wlanNotConnectableReason;
        public uint uNumberOfPhyTypes;

        /// <summary>
        /// Always eight slots; only the first uNumberOfPhyTypes hold values.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public DOT11_PHY_TYPE[] dot11PhyTypes;

        public int bMorePhyTypes;
        public uint wlanSignalQuality;

        /// <summary>
        /// Marshaled as a four-byte BOOL so the fields after it keep their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bSecurityEnabled;

        public DOT11_AUTH_ALGORITHM dot11DefaultAuthAlgorithm;
        public DOT11_CIPHER_ALGORITHM dot11DefaultCipherAlgorithm;
        public uint dwFlags;
        public uint dwReserved;
    }

    /// <summary>
    /// Passed by ref to WlanConnect; strProfile is copied to native memory only for the call, while
    /// pDot11Ssid and pDesiredBssidList must point at native memory the caller keeps alive until
    /// WlanConnect returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WLAN_CONNECTION_PARAMETERS
    {
        public WLAN_CONNECTION_MODE wlanConnectionMode;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string strProfile;

        public IntPtr pDot11Ssid;
        public IntPtr pDesiredBssidList;
        public DOT11_BSS_TYPE dot11BssType;
        public uint dwFlags;
    }

    // Read alone from native memory, so it stops after the last field that is read; the native
    // struct goes on with the rest of the association attributes and the security attributes.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WLAN_CONNECTION_ATTRIBUTES
    {
        public WLAN_INTERFACE_STATE isState;
        public WLAN_CONNECTION_MODE wlanConnectionMode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;

        /// <summary>
        /// Embedded by value, not through a pointer, as in the native struct.
        /// </summary>
        public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WLAN_ASSOCIATION_ATTRIBUTES
    {
        public DOT11_SSID dot11Ssid;
        public DOT11_BSS_TYPE dot11BssType;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] dot11Bssid;
    }

    /// <summary>
    /// Each of these enums lists only the values this code uses, at their native numbers.
    /// </summary>
    internal enum WLAN_CONNECTION_MODE
    {
        wlan_connection_mode_profile = 0
    }

    internal enum WLAN_INTF_OPCODE
    {
        wlan_intf_opcode_current_connection = 7
    }

    /// <summary>
    /// Has no members; it only receives the value WlanQueryInterface writes out.
    /// </summary>
    internal enum WLAN_OPCODE_VALUE_TYPE
    {
    }

    internal enum WLAN_INTERFACE_STATE
    {
        wlan_interface_state_connected = 1
    }

    internal static class NativeWifi
    {
        [DllImport("wlanapi.dll")]
        public static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        /// <summary>
        /// Only requests a scan and returns before it finishes, so a list read right after it may
        /// still hold earlier results.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

        /// <summary>
        /// bSecurityEnabled only applies when pDot11Ssid names an SSID; with zero, the list covers
        /// every access point seen.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanGetNetworkBssList(
            IntPtr hClientHandle,
            ref Guid pInterfaceGuid,
            IntPtr pDot11Ssid,
            DOT11_BSS_TYPE dot11BssType,
            [MarshalAs(UnmanagedType.Bool)] bool bSecurityEnabled,
            IntPtr pReserved,
            out IntPtr ppWlanBssList
        );

        [DllImport("wlanapi.dll")]
        public static extern uint WlanGetAvailableNetworkList(IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved, out IntPtr ppAvailableNetworkList);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanQueryInterface(
            IntPtr hClientHandle,
            ref Guid pInterfaceGuid,
            WLAN_INTF_OPCODE OpCode,
            IntPtr pReserved,
            out int pdwDataSize,
            out IntPtr ppData,
            out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType
        );

        [DllImport("wlanapi.dll")]
        public static extern uint WlanConnect(IntPtr hClientHandle, ref Guid pInterfaceGuid, ref WLAN_CONNECTION_PARAMETERS pConnectionParameters, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);
    }
}

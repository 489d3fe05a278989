/*
 * Lists nearby Wi-Fi access points and asks Windows to connect to one of them, using the Native
 * Wifi API through NativeWifi. Scan opens a client handle, enumerates interfaces, requests a scan
 * on each, waits, then turns every BSS entry into a WifiScanSpot. Security labels come from the
 * per-SSID available-network list, and the connected flag comes from the current-connection query.
 * ConnectSavedProfileToBssid resolves an interface by description and sends a profile-mode connect
 * request limited to one SSID and one BSSID. Every native buffer and handle is released in a
 * finally block, in reverse order of acquisition.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace WifiSpotSelector
{
    /// <summary>
    /// One row of Scan output, built from a single BSS entry seen on one interface, so the same
    /// access point seen by two adapters appears twice. Signal holds the per-BSS link quality and
    /// Rssi the raw received strength.
    /// </summary>
    public sealed class WifiScanSpot
    {
        public string SSID { get; set; }
        public string BSSID { get; set; }
        public int Signal { get; set; }
        public int Rssi { get; set; }
        public int Channel { get; set; }
        public string RadioType { get; set; }
        public string Authentication { get; set; }
        public string Encryption { get; set; }
        public string Interface { get; set; }
        public string Band { get; set; }
        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Security and signal for one SSID, taken from the available-network list;
    /// GetAvailableNetworks keeps only the strongest entry per SSID.
    /// </summary>
    internal sealed class AvailableInfo
    {
        public int Signal { get; set; }
        public string Authentication { get; set; }
        public string Encryption { get; set; }
    }

    /// <summary>
    /// With Pack = 1 the header is exactly four bytes, so it sits at the start of DOT11_BSSID_LIST
    /// with no gap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct NDIS_OBJECT_HEADER
    {
        public byte Type;
        public byte Revision;
        public ushort Size;
    }

    /// <summary>
    /// Holds room for exactly one 6-byte address inline, so it can only describe a one-entry list;
    /// BuildBssidListPointer sets both counts to 1 to match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct DOT11_BSSID_LIST
    {
        public NDIS_OBJECT_HEADER Header;
        public uint uNumOfEntries;
        public uint uTotalNumOfEntries;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] BSSIDs;
    }

    /// <summary>
    /// A struct without StructLayout still marshals sequentially: a 4-byte length followed by a
    /// fixed 32-byte buffer, of which only the first uSSIDLength bytes carry the name.
    /// </summary>
    internal struct DOT11_SSID
    {
        public uint uSSIDLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ucSSID;
    }

    /// <summary>
    /// The numbers are passed to and read from native calls, so each member must keep its current
    /// value.
    /// </summary>
    internal enum DOT11_BSS_TYPE
    {
        dot11_BSS_type_infrastructure = 1,
        dot11_BSS_type_independent = 2,
        dot11_BSS_type_any = 3
    }

    /// <summary>
    /// Read from WLAN_AVAILABLE_NETWORK and mapped to text by ToAuthLabel; any value not listed
    /// here falls to "Unknown".
    /// </summary>
    internal enum DOT11_AUTH_ALGORITHM : uint
    {
        DOT11_AUTH_ALGO_80211_OPEN = 1,
        DOT11_AUTH_ALGO_80211_SHARED_KEY = 2,
        DOT11_AUTH_ALGO_WPA = 3,
        DOT11_AUTH_ALGO_WPA_PSK = 4,
        DOT11_AUTH_ALGO_WPA_NONE = 5,
        DOT11_AUTH_ALGO_RSNA = 6,
        DOT11_AUTH_ALGO_RSNA_PSK = 7,
        DOT11_AUTH_ALGO_WPA3 = 8,
        DOT11_AUTH_ALGO_WPA3_SAE = 9,
        DOT11_AUTH_ALGO_OWE = 10
    }

    /// <summary>
    /// Mapped to text by ToCipherLabel; the two WEP sizes and the generic WEP value all give the
    /// same label.
    /// </summary>
    internal enum DOT11_CIPHER_ALGORITHM : uint
    {
        DOT11_CIPHER_ALGO_NONE = 0x00,
        DOT11_CIPHER_ALGO_WEP40 = 0x01,
        DOT11_CIPHER_ALGO_TKIP = 0x02,
        DOT11_CIPHER_ALGO_CCMP = 0x04,
        DOT11_CIPHER_ALGO_WEP104 = 0x05,
        DOT11_CIPHER_ALGO_GCMP = 0x08,
        DOT11_CIPHER_ALGO_GCMP_256 = 0x09,
        DOT11_CIPHER_ALGO_WEP = 0x101
    }

    /// <summary>
    /// Read from each BSS entry and mapped by ToRadioLabel.
    /// </summary>
    internal enum DOT11_PHY_TYPE
    {
        dot11_phy_type_unknown = 0,
        dot11_phy_type_fhss = 1,
        dot11_phy_type_dsss = 2,
        dot11_phy_type_irbaseband = 3,
        dot11_phy_type_ofdm = 4,
        dot11_phy_type_hrdsss = 5,
        dot11_phy_type_erp = 6,
        dot11_phy_type_ht = 7,
        dot11_phy_type_vht = 8,
        dot11_phy_type_dmg = 9,
        dot11_phy_type_he = 10,
        dot11_phy_type_eht = 11
    }

    public static class WlanScanner
    {
        /// <summary>
        /// Requested client version for WlanOpenHandle; the version the service actually negotiates
        /// is received but never used.
        /// </summary>
        private const uint WLAN_CLIENT_VERSION_LONGHORN = 2;
        /// <summary>
        /// Combined with the next flag in GetAvailableNetworks so that ad hoc and manual hidden
        /// profiles also appear in the list.
        /// </summary>
        private const uint WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_ADHOC_PROFILES = 0x00000001;
        private const uint WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_MANUAL_HIDDEN_PROFILES = 0x00000002;
        /// <summary>
        /// These three values fill the header of the one-entry BSSID list built for a targeted
        /// connect.
        /// </summary>
        private const byte NDIS_OBJECT_TYPE_DEFAULT = 0x80;
        private const byte DOT11_BSSID_LIST_REVISION_1 = 1;
        private const ushort DOT11_SIZEOF_BSSID_LIST_REVISION_1 = 20;

        /// <summary>
        /// Throws if the handle cannot be opened or interfaces cannot be listed. After that, an
        /// interface whose BSS list cannot be read is skipped rather than failing the whole scan.
        /// Results are in interface order, then in the order the service lists its BSS entries.
        /// With no wireless interfaces the list comes back empty.
        /// </summary>
        public static List<WifiScanSpot> Scan()
        {
            List<WifiScanSpot> results = new List<WifiScanSpot>();
            IntPtr clientHandle = IntPtr.Zero;
            IntPtr interfaceListPtr = IntPtr.Zero;

            try
            {
                uint negotiatedVersion;
                uint openResult = NativeWifi.WlanOpenHandle(WLAN_CLIENT_VERSION_LONGHORN, IntPtr.Zero, out negotiatedVersion, out clientHandle);
                if (openResult != 0)
                {
                    throw new InvalidOperationException("WlanOpenHandle failed with code " + openResult + ".");
                }

                uint enumResult = NativeWifi.WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceListPtr);
                if (enumResult != 0)
                {
                    throw new InvalidOperationException("WlanEnumInterfaces failed with code " + enumResult + ".");
                }

                List<WLAN_INTERFACE_INFO> interfaces = ParseInterfaceList(interfaceListPtr);

                // All scan requests are issued before the single wait, so the interfaces scan
                // during the same 1.5 seconds instead of one after another. A request that fails
                // does not stop the loop.
                foreach (WLAN_INTERFACE_INFO iface in interfaces)
                {
                    Guid guid = iface.InterfaceGuid;
                    NativeWifi.WlanScan(clientHandle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }

                // Fixed wait for the scans started above; the BSS lists read afterwards reflect
                // whatever the service has gathered by then.
                Thread.Sleep(1500);

                foreach (WLAN_INTERFACE_INFO iface in interfaces)
                {
                    // Both lookups reuse the open handle. Either one degrades to an empty result
                    // on failure, so a BSS list can still be reported without security details or
                    // a connected flag.
                    Dictionary<string, AvailableInfo> availableInfo = GetAvailableNetworks(clientHandle, iface.InterfaceGuid);
                    string currentBssid = GetCurrentConnectedBssid(clientHandle, iface.InterfaceGuid);

                    IntPtr bssListPtr = IntPtr.Zero;
                    try
                    {
                        Guid guidValue = iface.InterfaceGuid;
                        uint bssListResult = NativeWifi.WlanGetNetworkBssList(
                            clientHandle,
                            ref guidValue,
                            IntPtr.Zero,
                            DOT11_BSS_TYPE.dot11_BSS_type_any,
                            false,
                            IntPtr.Zero,
                            out bssListPtr
                        );

                        // continue still runs the inner finally, so nothing leaks; an empty result
                        // from the previous interface has already been freed.
                        if (bssListResult != 0)
                        {
                            continue;
                        }

                        // WLAN_BSS_LIST begins with the total size at offset 0 and the item count
                        // at offset 4, and its entries start at offset 8.
                        int bssCount = Marshal.ReadInt32(bssListPtr, 4);
                        int bssEntrySize = Marshal.SizeOf(typeof(WLAN_BSS_ENTRY));
                        IntPtr entryPtr = IntPtr.Add(bssListPtr, 8);

                        for (int i = 0; i < bssCount; i++)
                        {
                            // Entries are walked by the managed size of WLAN_BSS_ENTRY, so that
                            // struct must match the native stride exactly, or every entry after
                            // the first is read from the wrong place.
                            WLAN_BSS_ENTRY bss = (WLAN_BSS_ENTRY)Marshal.PtrToStructure(entryPtr, typeof(WLAN_BSS_ENTRY));
                            entryPtr = IntPtr.Add(entryPtr, bssEntrySize);

                            string ssid = ReadSsid(bss.dot11Ssid);
                            // The label is only for display. The dictionary lookup below uses the
                            // raw SSID, so a hidden BSS with an empty name can only match an
                            // empty-name entry from the available list.
                            string ssidLabel = string.IsNullOrEmpty(ssid) ? "<Hidden>" : ssid;

                            AvailableInfo info;
                            bool hasAvailableInfo = availableInfo.TryGetValue(ssid, out info);

                            // Bit 0x0010 of the 802.11 capability field is the Privacy bit. It
                            // only says that some encryption is required, which is why the
                            // fallbacks below report "Unknown" rather than naming a scheme.
                            bool privacy = (bss.usCapabilityInformation & 0x0010) == 0x0010;

                            WifiScanSpot spot = new WifiScanSpot();
                            spot.SSID = ssidLabel;
                            spot.BSSID = FormatMac(bss.dot11Bssid);
                            // Per-BSS link quality, kept separate from AvailableInfo.Signal, so
                            // two access points with the same SSID can show different values.
                            spot.Signal = (int)bss.uLinkQuality;
                            spot.Rssi = bss.lRssi;
                            spot.Channel = FrequencyToChannel(bss.ulChCenterFrequency);
                            spot.Band = FrequencyToBandLabel(bss.ulChCenterFrequency);
                            spot.RadioType = ToRadioLabel(bss.dot11BssPhyType);
                            // When the SSID is in the available list its labels win. Otherwise a
                            // BSS with Privacy set becomes "Unknown"/"Unknown", and one without it
                            // becomes "Open"/"None".
                            spot.Authentication = hasAvailableInfo ? info.Authentication : (privacy ? "Unknown" : "Open");
                            spot.Encryption = hasAvailableInfo ? info.Encryption : (privacy ? "Unknown" : "None");
                            spot.Interface = iface.strInterfaceDescription;
                            // Both sides come from FormatMac, so they share one format. An
                            // interface that is not connected gives an empty currentBssid, so none
                            // of its rows are marked.
                            spot.IsConnected = !string.IsNullOrEmpty(currentBssid) &&
                                               string.Equals(spot.BSSID, currentBssid, StringComparison.OrdinalIgnoreCase);

                            results.Add(spot);
                        }
                    }
                    finally
                    {
                        if (bssListPtr != IntPtr.Zero)
                        {
                            NativeWifi.WlanFreeMemory(bssListPtr);
                        }
                    }
                }
            }
            finally
            {
                // These run on normal exit and also when the open or enum checks throw. Whichever
                // resource was never obtained is still zero and is skipped.
                if (interfaceListPtr != IntPtr.Zero)
                {
                    NativeWifi.WlanFreeMemory(interfaceListPtr);
                }

                if (clientHandle != IntPtr.Zero)
                {
                    NativeWifi.WlanCloseHandle(clientHandle, IntPtr.Zero);
                }
            }

            return results;
        }

        /// <summary>
        /// Throws InvalidOperationException on blank arguments, an unmatched interface, a malformed
        /// BSSID or a nonzero WlanConnect result. A returned message only means the service
        /// accepted the request; it does not confirm that the association succeeded.
        /// </summary>
        public static string ConnectSavedProfileToBssid(string interfaceDescription, string ssid, string bssid, string profileName)
        {
            if (string.IsNullOrWhiteSpace(interfaceDescription))
            {
                throw new InvalidOperationException("Interface description is required.");
            }

            if (string.IsNullOrWhiteSpace(ssid))
            {
                throw new InvalidOperationException("SSID is required.");
            }

            if (string.IsNullOrWhiteSpace(bssid))
            {
                throw new InvalidOperationException("BSSID is required.");
            }

            if (string.IsNullOrWhiteSpace(profileName))
            {
                throw new InvalidOperationException("Profile name is required.");
            }

            IntPtr clientHandle = IntPtr.Zero;
            IntPtr interfaceListPtr = IntPtr.Zero;
            IntPtr ssidPtr = IntPtr.Zero;
            IntPtr bssidListPtr = IntPtr.Zero;

            try
            {
                uint negotiatedVersion;
                uint openResult = NativeWifi.WlanOpenHandle(WLAN_CLIENT_VERSION_LONGHORN, IntPtr.Zero, out negotiatedVersion, out clientHandle);
                if (openResult != 0)
                {
                    throw new InvalidOperationException("WlanOpenHandle failed with code " + openResult + ".");
                }

                uint enumResult = NativeWifi.WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceListPtr);
                if (enumResult != 0)
                {
                    throw new InvalidOperationException("WlanEnumInterfaces failed with code " + enumResult + ".");
                }

                // Descriptions are matched after trimming both sides and ignoring case. The first
                // match wins if several adapters share a description.
                List<WLAN_INTERFACE_INFO> interfaces = ParseInterfaceList(interfaceListPtr);
                Guid selectedInterfaceGuid = Guid.Empty;
                bool found = false;

                for (int i = 0; i < interfaces.Count; i++)
                {
                    string currentDescription = interfaces[i].strInterfaceDescription ?? string.Empty;
                    if (string.Equals(currentDescription.Trim(), interfaceDescription.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        selectedInterfaceGuid = interfaces[i].InterfaceGuid;
                        found = true;
                        break;
                    }
                }

                // With exactly one adapter present, a description that does not match is tolerated
                // and that adapter is used anyway. With two or more adapters, an exact match is
                // required.
                if (!found && interfaces.Count == 1)
                {
                    selectedInterfaceGuid = interfaces[0].InterfaceGuid;
                    found = true;
                }

                if (!found)
                {
                    throw new InvalidOperationException("Could not find the selected Wi-Fi interface.");
                }

                // The connection parameters carry pointers, so the SSID is copied into unmanaged
                // memory, which the finally block below frees.
                DOT11_SSID dot11Ssid = BuildDot11Ssid(ssid);
                ssidPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DOT11_SSID)));
                Marshal.StructureToPtr(dot11Ssid, ssidPtr, false);

                // ParseMacAddress can throw here after ssidPtr is already allocated; the finally
                // block still frees it because its pointer is non-zero.
                bssidListPtr = BuildBssidListPointer(bssid);

                // Profile mode connects with the saved profile named here. The SSID and the
                // one-entry BSSID list narrow that connection to one specific access point.
                WLAN_CONNECTION_PARAMETERS parameters = new WLAN_CONNECTION_PARAMETERS();
                parameters.wlanConnectionMode = WLAN_CONNECTION_MODE.wlan_connection_mode_profile;
                parameters.strProfile = profileName;
                parameters.pDot11Ssid = ssidPtr;
                parameters.pDesiredBssidList = bssidListPtr;
                parameters.dot11BssType = DOT11_BSS_TYPE.dot11_BSS_type_infrastructure;
                parameters.dwFlags = 0;

                uint connectResult = NativeWifi.WlanConnect(clientHandle, ref selectedInterfaceGuid, ref parameters, IntPtr.Zero);
                if (connectResult != 0)
                {
                    throw new InvalidOperationException("Targeted connect failed with code " + connectResult + ".");
                }
            }
            finally
            {
                // Memory from AllocHGlobal is released with FreeHGlobal, while buffers returned by
                // the WLAN service go back through WlanFreeMemory. Mixing the two up would corrupt
                // the heap.
                if (bssidListPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bssidListPtr);
                }

                if (ssidPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ssidPtr);
                }

                if (interfaceListPtr != IntPtr.Zero)
                {
                    NativeWifi.WlanFreeMemory(interfaceListPtr);
                }

                if (clientHandle != IntPtr.Zero)
                {
                    NativeWifi.WlanCloseHandle(clientHandle, IntPtr.Zero);
                }
            }

            return "Connection request sent for " + ssid + " (" + bssid + ").";
        }

        /// <summary>
        /// Never throws. Any failure, including a null or unmatched description with several
        /// adapters, yields an empty string. A null description is treated as empty, so it only
        /// succeeds through the single-adapter fallback.
        /// </summary>
        public static string GetCurrentConnectedBssid(string interfaceDescription)
        {
            IntPtr clientHandle = IntPtr.Zero;
            IntPtr interfaceListPtr = IntPtr.Zero;

            try
            {
                uint negotiatedVersion;
                uint openResult = NativeWifi.WlanOpenHandle(WLAN_CLIENT_VERSION_LONGHORN, IntPtr.Zero, out negotiatedVersion, out clientHandle);
                if (openResult != 0)
                {
                    return string.Empty;
                }

                uint enumResult = NativeWifi.WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceListPtr);
                if (enumResult != 0)
                {
                    return string.Empty;
                }

                List<WLAN_INTERFACE_INFO> interfaces = ParseInterfaceList(interfaceListPtr);
                if (interfaces.Count == 0)
                {
                    return string.Empty;
                }

                Guid selectedInterfaceGuid = Guid.Empty;
                bool found = false;
                string normalizedInput = (interfaceDescription ?? string.Empty).Trim();

                for (int i = 0; i < interfaces.Count; i++)
                {
                    string currentDescription = interfaces[i].strInterfaceDescription ?? string.Empty;
                    if (string.Equals(currentDescription.Trim(), normalizedInput, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedInterfaceGuid = interfaces[i].InterfaceGuid;
                        found = true;
                        break;
                    }
                }

                // Same single-adapter fallback as in ConnectSavedProfileToBssid, so both methods
                // choose the same interface for the same input.
                if (!found && interfaces.Count == 1)
                {
                    selectedInterfaceGuid = interfaces[0].InterfaceGuid;
                    found = true;
                }

                if (!found)
                {
                    return string.Empty;
                }

                // The finally block below runs after this call returns, so the handle stays open
                // for the query and is closed afterwards.
                return GetCurrentConnectedBssid(clientHandle, selectedInterfaceGuid);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (interfaceListPtr != IntPtr.Zero)
                {
                    NativeWifi.WlanFreeMemory(interfaceListPtr);
                }

                if (clientHandle != IntPtr.Zero)
                {
                    NativeWifi.WlanCloseHandle(clientHandle, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Works with a handle the caller already owns and does not close it; only the query buffer
        /// is freed here. It returns the BSSID in FormatMac form, or empty when not connected or on
        /// any error.
        /// </summary>
        private static string GetCurrentConnectedBssid(IntPtr clientHandle, Guid interfaceGuid)
        {
            IntPtr queryPtr = IntPtr.Zero;

            try
            {
                int dataSize;
                WLAN_OPCODE_VALUE_TYPE opCodeValue;

                uint queryResult = NativeWifi.WlanQueryInterface(
                    clientHandle,
                    ref interfaceGuid,
                    WLAN_INTF_OPCODE.wlan_intf_opcode_current_connection,
                    IntPtr.Zero,
                    out dataSize,
                    out queryPtr,
                    out opCodeValue
                );

                // The query fails when the interface has no current connection. This check turns
                // that case into an empty result instead of an exception.
                if (queryResult != 0 || queryPtr == IntPtr.Zero)
                {
                    return string.Empty;
                }

                WLAN_CONNECTION_ATTRIBUTES attributes =
                    (WLAN_CONNECTION_ATTRIBUTES)Marshal.PtrToStructure(queryPtr, typeof(WLAN_CONNECTION_ATTRIBUTES));

                // Only the fully connected state counts. An interface that is associating,
                // authenticating or disconnecting reports no BSSID even if the attributes hold
                // one.
                if (attributes.isState != WLAN_INTERFACE_STATE.wlan_interface_state_connected)
                {
                    return string.Empty;
                }

                return FormatMac(attributes.wlanAssociationAttributes.dot11Bssid);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (queryPtr != IntPtr.Zero)
                {
                    NativeWifi.WlanFreeMemory(queryPtr);
                }
            }
        }

        /// <summary>
        /// Returns an SSID-keyed map that is empty on failure. When several networks share an SSID,
        /// for example one entry per profile, the strongest signal wins. Entries of 60 and then 80
        /// keep 80, and two entries of 70 keep the first.
        /// </summary>
        private static Dictionary<string, AvailableInfo> GetAvailableNetworks(IntPtr clientHandle, Guid interfaceGuid)
        {
            Dictionary<string, AvailableInfo> map = new Dictionary<string, AvailableInfo>();
            IntPtr availablePtr = IntPtr.Zero;

            try
            {
                uint result = NativeWifi.WlanGetAvailableNetworkList(
                    clientHandle,
                    ref interfaceGuid,
                    WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_ADHOC_PROFILES | WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_MANUAL_HIDDEN_PROFILES,
                    IntPtr.Zero,
                    out availablePtr
                );

                if (result != 0)
                {
                    return map;
                }

                // WLAN_AVAILABLE_NETWORK_LIST begins with the item count at offset 0 and an index
                // at offset 4, and its items start at offset 8.
                int count = Marshal.ReadInt32(availablePtr, 0);
                int itemSize = Marshal.SizeOf(typeof(WLAN_AVAILABLE_NETWORK));
                IntPtr itemPtr = IntPtr.Add(availablePtr, 8);

                for (int i = 0; i < count; i++)
                {
                    WLAN_AVAILABLE_NETWORK network =
                        (WLAN_AVAILABLE_NETWORK)Marshal.PtrToStructure(itemPtr, typeof(WLAN_AVAILABLE_NETWORK));
                    itemPtr = IntPtr.Add(itemPtr, itemSize);

                    string ssid = ReadSsid(network.dot11Ssid);
                    AvailableInfo info = new AvailableInfo();
                    info.Signal = (int)network.wlanSignalQuality;
                    info.Authentication = ToAuthLabel(network.dot11DefaultAuthAlgorithm, network.bSecurityEnabled);
                    info.Encryption = ToCipherLabel(network.dot11DefaultCipherAlgorithm, network.bSecurityEnabled);

                    // A strict greater-than keeps the earlier entry on ties; the lookup in Scan
                    // then reads that entry's security labels.
                    if (!map.ContainsKey(ssid) || info.Signal > map[ssid].Signal)
                    {
                        map[ssid] = info;
                    }
                }
            }
            finally
            {
                if (availablePtr != IntPtr.Zero)
                {
                    NativeWifi.WlanFreeMemory(availablePtr);
                }
            }

            return map;
        }

        /// <summary>
        /// Expects a buffer from WlanEnumInterfaces, with the count at offset 0 and items from
        /// offset 8; the caller frees it. PtrToStructure makes managed copies, so the returned list
        /// stays usable after the buffer is released.
        /// </summary>
        private static List<WLAN_INTERFACE_INFO> ParseInterfaceList(IntPtr interfaceListPtr)
        {
            int count = Marshal.ReadInt32(interfaceListPtr, 0);
            int itemSize = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));
            IntPtr itemPtr = IntPtr.Add(interfaceListPtr, 8);

            List<WLAN_INTERFACE_INFO> interfaces = new List<WLAN_INTERFACE_INFO>();
            for (int i = 0; i < count; i++)
            {
                WLAN_INTERFACE_INFO iface =
                    (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(itemPtr, typeof(WLAN_INTERFACE_INFO));
                itemPtr = IntPtr.Add(itemPtr, itemSize);
                interfaces.Add(iface);
            }

            return interfaces;
        }

        /// <summary>
        /// The length is clamped to the 32-byte buffer, so a corrupt length such as 40 still reads
        /// only 32 bytes. Bytes that are not valid UTF-8 decode to replacement characters rather
        /// than throwing.
        /// </summary>
        private static string ReadSsid(DOT11_SSID ssid)
        {
            if (ssid.uSSIDLength == 0 || ssid.ucSSID == null)
            {
                return string.Empty;
            }

            int len = (int)Math.Min(ssid.uSSIDLength, 32u);
            return Encoding.UTF8.GetString(ssid.ucSSID, 0, len);
        }

        /// <summary>
        /// Encodes as UTF-8, cuts the result to 32 bytes and zero-pads the fixed buffer. For
        /// example, "Home" gives length 4 followed by 28 zero bytes.
        /// </summary>
        private static DOT11_SSID BuildDot11Ssid(string ssid)
        {
            if (ssid == null)
            {
                ssid = string.Empty;
            }

            byte[] raw = Encoding.UTF8.GetBytes(ssid);
            if (raw.Length > 32)
            {
                byte[] trimmed = new byte[32];
                Array.Copy(raw, trimmed, 32);
                raw = trimmed;
            }

            DOT11_SSID result = new DOT11_SSID();
            result.uSSIDLength = (uint)raw.Length;
            result.ucSSID = new byte[32];
            Array.Copy(raw, result.ucSSID, raw.Length);
            return result;
        }

        /// <summary>
        /// Returns unmanaged memory that the caller owns and must release with FreeHGlobal.
        /// StructureToPtr is called with false because the block is freshly allocated and holds no
        /// earlier structure to clean up.
        /// </summary>
        private static IntPtr BuildBssidListPointer(string bssid)
        {
            DOT11_BSSID_LIST list = new DOT11_BSSID_LIST();
            list.Header = new NDIS_OBJECT_HEADER();
            list.Header.Type = NDIS_OBJECT_TYPE_DEFAULT;
            list.Header.Revision = DOT11_BSSID_LIST_REVISION_1;
            // The value 20 is the size of the native list with one BSSID: a 4-byte header, two
            // 4-byte counts and 6 bytes of address, with padding.
            list.Header.Size = DOT11_SIZEOF_BSSID_LIST_REVISION_1;
            list.uNumOfEntries = 1;
            list.uTotalNumOfEntries = 1;
            list.BSSIDs = ParseMacAddress(bssid);

            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DOT11_BSSID_LIST)));
            Marshal.StructureToPtr(list, ptr, false);
            return ptr;
        }

        /// <summary>
        /// Accepts colon or dash separators in either case, such as "aa-bb-cc-dd-ee-ff" or
        /// "AA:BB:CC:DD:EE:FF". Empty groups are dropped, so "AA::BB:CC:DD:EE:FF" still counts as
        /// six parts. A group that is not hex throws FormatException, and one above FF, such as
        /// "100", throws OverflowException.
        /// </summary>
        private static byte[] ParseMacAddress(string macAddress)
        {
            string input = macAddress ?? string.Empty;
            string[] parts = input.Split(new char[] { ':', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 6)
            {
                throw new InvalidOperationException("Invalid BSSID format.");
            }

            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = Convert.ToByte(parts[i], 16);
            }

            return bytes;
        }

        /// <summary>
        /// Produces uppercase two-digit hex joined by colons, the form Scan compares for the
        /// connected flag. A missing or wrong-length array yields the all-zero address.
        /// </summary>
        private static string FormatMac(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 6)
            {
                return "00:00:00:00:00:00";
            }

            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5]);
        }

        /// <summary>
        /// The input is in kHz and is truncated to whole MHz, so 2437000 becomes 2437, which is
        /// "2.4 GHz". Frequencies between 5895 and 5955 MHz, or outside all three ranges, are
        /// labelled "Unknown".
        /// </summary>
        private static string FrequencyToBandLabel(uint frequencyKHz)
        {
            int freqMHz = (int)(frequencyKHz / 1000);
            if (freqMHz >= 2412 && freqMHz <= 2484)
            {
                return "2.4 GHz";
            }

            if (freqMHz >= 5000 && freqMHz <= 5895)
            {
                return "5 GHz";
            }

            if (freqMHz >= 5955 && freqMHz <= 7115)
            {
                return "6 GHz";
            }

            return "Unknown";
        }

        private static int FrequencyToChannel(uint frequencyKHz)
        {
            int freqMHz = (int)(frequencyKHz / 1000);
            // Channel 14 does not follow the 5 MHz step: the formula below would give (2484 -
            // 2407) / 5 = 15. It therefore needs its own case.
            if (freqMHz == 2484)
            {
                return 14;
            }

            // 2437 MHz gives (2437 - 2407) / 5 = 6. The range ends at 2472, which is channel 13.
            if (freqMHz >= 2412 && freqMHz <= 2472)
            {
                return (freqMHz - 2407) / 5;
            }

            if (freqMHz >= 5000 && freqMHz <= 5895)
            {
                // 5180 MHz gives (5180 - 5000) / 5 = 36. Integer division rounds down any
                // frequency that is off the 5 MHz grid.
                return (freqMHz - 5000) / 5;
            }

            if (freqMHz >= 5955 && freqMHz <= 7115)
            {
                // The 6 GHz numbering starts from 5950, so 5955 MHz gives 1 and 6115 MHz gives 33.
                return (freqMHz - 5950) / 5;
            }

            // Zero marks a frequency outside every known band; FrequencyToBandLabel reports
            // "Unknown" for the same inputs.
            return 0;
        }

        /// <summary>
        /// When securityEnabled is false the result is "Open" whatever algorithm is reported.
        /// WPA_NONE has no case, so it comes out as "Unknown".
        /// </summary>
        private static string ToAuthLabel(DOT11_AUTH_ALGORITHM algorithm, bool securityEnabled)
        {
            if (!securityEnabled)
            {
                return "Open";
            }

            switch (algorithm)
            {
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_OPEN:
                    return "Open";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_SHARED_KEY:
                    return "Shared";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA:
                    return "WPA-Enterprise";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA_PSK:
                    return "WPA-Personal";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_RSNA:
                    return "WPA2-Enterprise";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_RSNA_PSK:
                    return "WPA2-Personal";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA3:
                    return "WPA3-Enterprise";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA3_SAE:
                    return "WPA3-Personal";
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_OWE:
                    return "OWE";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// When securityEnabled is false the result is "None" whatever cipher is reported, matching
        /// the "Open" that ToAuthLabel gives in the same case.
        /// </summary>
        private static string ToCipherLabel(DOT11_CIPHER_ALGORITHM algorithm, bool securityEnabled)
        {
            if (!securityEnabled)
            {
                return "None";
            }

            switch (algorithm)
            {
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_NONE:
                    return "None";
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP40:
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP104:
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP:
                    return "WEP";
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_TKIP:
                    return "TKIP";
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_CCMP:
                    return "CCMP";
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_GCMP:
                    return "GCMP";
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_GCMP_256:
                    return "GCMP-256";
                default:
                    return "Unknown";
            }
        }

        private static string ToRadioLabel(DOT11_PHY_TYPE type)
        {
            switch (type)
            {
                // FHSS, DSSS and HR-DSSS map to 802.11b, and ERP maps to 802.11g.
                // Unknown, infrared and DMG types fall through to "Unknown".
                case DOT11_PHY_TYPE.dot11_phy_type_fhss:
                case DOT11_PHY_TYPE.dot11_phy_type_dsss:
                case DOT11_PHY_TYPE.dot11_phy_type_hrdsss:
                    return "802.11b";
                // OFDM is labelled 802.11a whatever the band, since this mapping looks only at the
                // PHY type.
                case DOT11_PHY_TYPE.dot11_phy_type_ofdm:
                    return "802.11a";
                case DOT11_PHY_TYPE.dot11_phy_type_erp:
                    return "802.11g";
                case DOT11_PHY_TYPE.dot11_phy_type_ht:
                    return "802.11n";
                case DOT11_PHY_TYPE.dot11_phy_type_vht:
                    return "802.11ac";
                case DOT11_PHY_TYPE.dot11_phy_type_he:
                    return "802.11ax";
                case DOT11_PHY_TYPE.dot11_phy_type_eht:
                    return "802.11be";
                default:
                    return "Unknown";
            }
        }
    }
}

/*
 * Checks WlanScanner against a wlanapi whose answers come from pipe-separated lines: interface
 * lines name an adapter by GUID and description, bss lines give access points, network lines give
 * profiles and security, and connection lines give an adapter's state and BSSID. The tests cover
 * how scan builds labels, marks the connected access point and skips a switched-off radio, how
 * connect checks its arguments, how adapters are matched by description, and what happens when no
 * handle can be opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WifiSpotSelector.Tests
{
    // The stand-in wlanapi reads the file that WLANAPI_STUB_FILE named when the test run started,
    // so each test writes that file first. The tests share one class and run one after another.
    public class WlanScannerTests
    {
        /// <summary>
        /// Every served line carries one of these GUIDs to tie it to its adapter.
        /// </summary>
        private const string A = "11111111-2222-3333-4444-555555555555";
        private const string B = "66666666-7777-8888-9999-000000000000";
        /// <summary>
        /// Read once when the class loads; if the variable is unset this is null, and both Serve
        /// and File.Delete throw.
        /// </summary>
        private static readonly string StubFile = Environment.GetEnvironmentVariable("WLANAPI_STUB_FILE");

        /// <summary>
        /// Overwrites the whole file, so each call replaces every adapter, access point and
        /// connection served before.
        /// </summary>
        private static void Serve(params string[] lines)
        {
            File.WriteAllLines(StubFile, lines);
        }

        /// <summary>
        /// Joins six label fields with "|" so one assertion compares whole rows, which come out in
        /// the order the bss lines were served.
        /// </summary>
        private static List<string> Labels(List<WifiScanSpot> spots)
        {
            List<string> rows = new List<string>();
            foreach (WifiScanSpot s in spots)
            {
                rows.Add(string.Join("|", s.SSID, s.Channel, s.Band, s.RadioType, s.Authentication, s.Encryption));
            }

            return rows;
        }

        [Fact]
        public void ScanListsEveryAccessPointAndMarksTheConnectedOne()
        {
            // After the GUID, bss lines give SSID, BSSID, PHY type, RSSI, a quality value,
            // capability bits and frequency in kHz; network lines give SSID, profile, signal
            // quality, security flag, authentication and cipher.
            Serve("interface|" + A + "|Adapter A",
                  "bss|" + A + "|Home|A0:00:00:00:00:01|5|-50|80|0x0011|2412000",
                  "bss|" + A + "||A0:00:00:00:00:02|8|-60|70|0x0011|5180000",
                  "network|" + A + "|Home|Home|80|1|7|4",
                  "network|" + A + "|||70|1|9|8",
                  "connection|" + A + "|1|A0:00:00:00:00:02");

            // Connection state 1 on adapter A names the second BSSID, which is why only spots[1]
            // is marked.
            List<WifiScanSpot> spots = WlanScanner.Scan();

            // Worked channel: 5180000 kHz is 5180 MHz on 5 GHz, and (5180 - 5000) / 5 = 36; the
            // empty SSID shows as <Hidden> and takes its security from the network line whose SSID
            // is also empty.
            Assert.Equal(new[] { "Home|1|2.4 GHz|802.11b|WPA2-Personal|CCMP", "<Hidden>|36|5 GHz|802.11ac|WPA3-Personal|GCMP" }, Labels(spots));
            Assert.Equal(new[] { "A0:00:00:00:00:01", "A0:00:00:00:00:02" }, new[] { spots[0].BSSID, spots[1].BSSID });
            Assert.Equal(new[] { 80, -50, 70, -60 }, new[] { spots[0].Signal, spots[0].Rssi, spots[1].Signal, spots[1].Rssi });
            Assert.Equal("Adapter A", spots[0].Interface);
            Assert.False(spots[0].IsConnected);
            Assert.True(spots[1].IsConnected);
        }

        [Fact]
        public void ScanLabelsEdgeBandsRadiosAndSecurity()
        {
            // Open has no network line and lacks the 0x0010 privacy bit, so it is Open/None;
            // Locked sets that bit and gets Unknown security, and its 3000000 kHz fits no band,
            // giving channel 0. Security flag 0 makes Off Open/None whatever its other values, and
            // of Best's three networks the one with signal 90 supplies the labels.
            Serve("interface|" + A + "|Adapter A",
                  "bss|" + A + "|Open|A0:00:00:00:00:01|6|-40|90|0x0001|2484000",
                  "bss|" + A + "|Locked|A0:00:00:00:00:02|9|-90|5|0x0011|3000000",
                  "bss|" + A + "|Wep|A0:00:00:00:00:03|4|-60|50|0x0011|5825000",
                  "bss|" + A + "|Off|A0:00:00:00:00:04|11|-60|50|0x0011|7115000",
                  "bss|" + A + "|Best|A0:00:00:00:00:05|7|-60|50|0x0011|5955000",
                  "network|" + A + "|Wep||50|1|2|1",
                  "network|" + A + "|Off||50|0|7|4",
                  "network|" + A + "|Best||30|1|4|2",
                  "network|" + A + "|Best||90|1|6|4",
                  "network|" + A + "|Best||60|1|3|2");

            // Worked channels: 2484000 kHz is channel 14; (5825 - 5000) / 5 = 165; on 6 GHz (7115
            // - 5950) / 5 = 233 and (5955 - 5950) / 5 = 1.
            Assert.Equal(new[]
            {
                "Open|14|2.4 GHz|802.11g|Open|None",
                "Locked|0|Unknown|Unknown|Unknown|Unknown",
                "Wep|165|5 GHz|802.11a|Shared|WEP",
                "Off|233|6 GHz|802.11be|Open|None",
                "Best|1|6 GHz|802.11n|WPA2-Enterprise|CCMP"
            }, Labels(WlanScanner.Scan()));
        }

        [Fact]
        public void ScanLeavesOutAnAdapterWhoseRadioIsOff()
        {
            // The trailing off field marks adapter A's radio as switched off, so its access point
            // is left out.
            Serve("interface|" + A + "|Adapter A|off",
                  "interface|" + B + "|Adapter B",
                  "bss|" + A + "|Home|A0:00:00:00:00:01|7|-50|80|0x0011|2412000",
                  "bss|" + B + "|Home|B0:00:00:00:00:01|7|-50|80|0x0011|2412000");

            List<WifiScanSpot> spots = WlanScanner.Scan();

            Assert.Single(spots);
            Assert.Equal("Adapter B", spots[0].Interface);
        }

        [Fact]
        public void ConnectSendsTheRequestForTheChosenBssid()
        {
            // Adapter B holds the saved profile and two access points of one SSID; the BSSID
            // argument picks which one.
            Serve("interface|" + A + "|Adapter A",
                  "interface|" + B + "|Adapter B",
                  "bss|" + B + "|Home|B0:00:00:00:00:01|7|-50|80|0x0011|2412000",
                  "bss|" + B + "|Home|B0:00:00:00:00:02|8|-60|70|0x0011|5180000",
                  "network|" + B + "|Home|Home Profile|80|1|7|4");

            // The BSSID is accepted in lowercase with dashes and echoed as given; afterwards the
            // current query reports it in uppercase with colons.
            Assert.Equal("Connection request sent for Home (b0-00-00-00-00-02).",
                WlanScanner.ConnectSavedProfileToBssid("Adapter B", "Home", "b0-00-00-00-00-02", "Home Profile"));
            Assert.Equal("B0:00:00:00:00:02", WlanScanner.GetCurrentConnectedBssid("Adapter B"));
        }

        [Fact]
        public void ConnectRejectsBlankOrMalformedArgumentsAndReportsARefusal()
        {
            // With the file deleted any call reaching WlanOpenHandle would fail, so these messages
            // show that blank, null and whitespace-only arguments are rejected before that point.
            File.Delete(StubFile);
            Assert.Equal("Interface description is required.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid(" ", "Home", "B0:00:00:00:00:01", "Home")).Message);
            Assert.Equal("SSID is required.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "", "B0:00:00:00:00:01", "Home")).Message);
            Assert.Equal("BSSID is required.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "Home", null, "Home")).Message);
            Assert.Equal("Profile name is required.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "Home", "B0:00:00:00:00:01", "\t")).Message);

            Serve("interface|" + A + "|Adapter A",
                  "bss|" + A + "|Home|B0:00:00:00:00:01|7|-50|80|0x0011|2412000",
                  "network|" + A + "|Home|Home|80|1|7|4");
            // Five octets fail the format check, while a non-hex octet surfaces as a
            // FormatException instead.
            Assert.Equal("Invalid BSSID format.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "Home", "B0:00:00:00:01", "Home")).Message);
            Assert.Throws<FormatException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "Home", "B0:00:00:00:00:0G", "Home"));
            // A profile name that no served network line holds makes the connect call fail, and
            // its code appears in the message.
            Assert.Equal("Targeted connect failed with code 1168.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "Home", "B0:00:00:00:00:01", "Other")).Message);
        }

        [Fact]
        public void CurrentGivesTheMatchingAdaptersBssid()
        {
            Serve("interface|" + A + "|Adapter A",
                  "interface|" + B + "| Adapter B ",
                  "connection|" + A + "|1|A0:00:00:00:00:01",
                  "connection|" + B + "|1|B0:00:00:00:00:02");

            // The lookup trims and ignores case, so "adapter b" finds " Adapter B ".
            Assert.Equal("B0:00:00:00:00:02", WlanScanner.GetCurrentConnectedBssid("adapter b"));
        }

        [Fact]
        public void AnUnknownDescriptionFindsNoAdapterUnlessThereIsOnlyOne()
        {
            Serve("interface|" + A + "|Adapter A",
                  "interface|" + B + "|Adapter B",
                  "connection|" + A + "|1|A0:00:00:00:00:01");
            // With two adapters and no match, connect throws while current returns an empty
            // string.
            Assert.Equal("Could not find the selected Wi-Fi interface.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter C", "Home", "A0:00:00:00:00:01", "Home")).Message);
            Assert.Equal("", WlanScanner.GetCurrentConnectedBssid("Adapter C"));

            Serve("interface|" + A + "|Adapter A",
                  "connection|" + A + "|1|A0:00:00:00:00:01");
            // With a single adapter, the unmatched description falls back to that adapter.
            Assert.Equal("A0:00:00:00:00:01", WlanScanner.GetCurrentConnectedBssid("Adapter C"));
        }

        [Fact]
        public void CurrentIsEmptyUntilTheAdapterIsConnected()
        {
            Serve("interface|" + A + "|Adapter A",
                  "interface|" + B + "|Adapter B",
                  "connection|" + A + "|5|A0:00:00:00:00:01");

            // State 5 on adapter A is not the connected state, and adapter B has no connection
            // line, so both give "".
            Assert.Equal("", WlanScanner.GetCurrentConnectedBssid("Adapter A"));
            Assert.Equal("", WlanScanner.GetCurrentConnectedBssid("Adapter B"));
        }

        [Fact]
        public void AHandleThatCannotOpenThrowsOrGivesNoBssid()
        {
            File.Delete(StubFile);

            // Deleting the file makes WlanOpenHandle fail with code 1062.
            Assert.Equal("WlanOpenHandle failed with code 1062.", Assert.Throws<InvalidOperationException>(() => WlanScanner.Scan()).Message);
            Assert.Equal("WlanOpenHandle failed with code 1062.", Assert.Throws<InvalidOperationException>(() => WlanScanner.ConnectSavedProfileToBssid("Adapter A", "Home", "A0:00:00:00:00:01", "Home")).Message);
            // Current returns "" on this failure where scan and connect throw.
            Assert.Equal("", WlanScanner.GetCurrentConnectedBssid("Adapter A"));
        }
    }
}

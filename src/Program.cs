/*
 * Runs the command named by the first argument: scan prints one line per access point, connect
 * asks for a saved profile on one BSSID, and current prints the connected BSSID. Success returns
 * 0, while an exception or unrecognized arguments write to standard error and return 1.
 */
using System;

namespace WifiSpotSelector
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // Commands match case-sensitively and need an exact argument count, so "scan now"
                // falls through to the usage text.
                if (args.Length == 1 && args[0] == "scan")
                {
                    foreach (WifiScanSpot spot in WlanScanner.Scan())
                    {
                        // A leading asterisk marks the access point the adapter is connected to.
                        Console.WriteLine("{0} {1} | {2} | signal {3}% | {4} dBm | channel {5} | {6} | {7} | {8} / {9} | {10}",
                            spot.IsConnected ? "*" : " ", spot.SSID, spot.BSSID, spot.Signal, spot.Rssi, spot.Channel,
                            spot.Band, spot.RadioType, spot.Authentication, spot.Encryption, spot.Interface);
                    }

                    return 0;
                }

                if (args.Length == 5 && args[0] == "connect")
                {
                    // Arguments go in order: interface description, SSID, BSSID, profile name.
                    Console.WriteLine(WlanScanner.ConnectSavedProfileToBssid(args[1], args[2], args[3], args[4]));
                    return 0;
                }

                if (args.Length == 2 && args[0] == "current")
                {
                    string bssid = WlanScanner.GetCurrentConnectedBssid(args[1]);
                    Console.WriteLine(string.IsNullOrEmpty(bssid) ? "Not connected." : bssid);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed, not the stack trace.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Console.Error.WriteLine("Usage: WifiSpotSelector scan | connect <interface> <ssid> <bssid> <profile> | current <interface>");
            return 1;
        }
    }
}

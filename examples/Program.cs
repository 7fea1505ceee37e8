/*
 * Connects to the first serial port the library enumerates, pings the reader, prints its versions,
 * runs one inventory and prints each fetched tag. The exit code is 0 on success and 1 when no port
 * is found or a NurApiException is caught.
 */
using System;
using System.Collections.Generic;
using NurApiDotNet;

namespace Example
{
    /// <summary>
    /// Finds a reader on a serial port, runs one inventory and prints the tags it found.
    /// </summary>
    class Program
    {
        static int Main()
        {
            NurApi api = new NurApi();
            try
            {
                List<ComPort> ports = NurApi.EnumerateComPorts();
                foreach (ComPort p in ports)
                    Console.WriteLine("COM" + p.port + ": " + p.friendlyName);
                // The ports are listed before this check, so with none found only the error line
                // is printed.
                if (ports.Count == 0)
                {
                    Console.WriteLine("No reader found.");
                    return 1;
                }

                api.ConnectSerialPort(ports[0].port);
                Console.WriteLine("Ping: " + api.Ping());
                ModuleVersions ver = api.GetVersions();
                Console.WriteLine("Mode " + ver.mode + ", firmware " + ver.primaryVersion + ", boot loader " + ver.secondaryVersion);

                NurApi.InventoryResponse ir = api.Inventory();
                Console.WriteLine("Inventory found " + ir.numTagsFound + " tags");
                // TagStorage keeps each EPC once, keyed by its hex string.
                TagStorage tags = api.FetchTags();
                for (int i = 0; i < tags.Count; i++)
                    Console.WriteLine(NurApi.BinToHexString(tags[i].epc) + " RSSI " + tags[i].rssi + " antenna " + tags[i].antennaId);

                api.Disconnect();
                return 0;
            }
            catch (NurApiException e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit path, including the early return and exceptions. Disconnect,
                // by contrast, is reached only when every step succeeds.
                api.Dispose();
            }
        }
    }
}

/*
 * Command-line demonstration of the library. It lists the network interfaces, then probes for
 * cameras and waits a fixed three seconds. For each camera that answered, it signs in with the
 * login and password given on the command line. It then prints the camera's device information,
 * its network protocols and the stream URI of every profile.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using Onvif;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe LOGIN PASSWORD");
                // Exit code 2 means the arguments are missing. Both the login and the password are
                // required up front, even though the interface listing and discovery use neither.
                return 2;
            }

            Discovery discovery = new Discovery();

            Console.WriteLine("Network interfaces:");
            foreach (NetworkInterface networkInterface in discovery.GetAllNetworkInterfaces())
            {
                Console.WriteLine("  " + networkInterface.Name);
            }

            List<Device> devices = new List<Device>();
            // The handler and the later copy into found lock the same list. A device added while
            // Main copies cannot corrupt it.
            discovery.DeviceDiscovered += device => { lock (devices) devices.Add(device); };
            discovery.Discover();
            // Only devices that answer within these 3 seconds are printed. A reply that arrives
            // after the copy below is added to the list but never shown.
            Thread.Sleep(3000);

            Device[] found;
            lock (devices) found = devices.ToArray();
            if (found.Length == 0)
            {
                Console.WriteLine("No camera answered.");
            }

            foreach (Device device in found)
            {
                Console.WriteLine("Camera '" + device.name + "' at " + device.ipAddress + " (" + device.service + ")");
                try
                {
                    // Credentials are set and the clock is synchronized before any authenticated
                    // call. The tests show that a token stamped with the local time is refused by
                    // a camera whose clock is an hour off.
                    device.SetCredentials(args[0], args[1]);
                    device.SynchronizeTime();

                    DeviceInformation information = device.GetInformation();
                    Console.WriteLine("  manufacturer " + information.manufacturer + ", model " + information.model +
                                      ", firmware " + information.firmwareVersion + ", serial " + information.serialNumber +
                                      ", hardware " + information.hardwareId);

                    foreach (NetworkProtocol protocol in device.GetNetworkProtocols())
                    {
                        Console.WriteLine("  protocol " + protocol.name + (protocol.enabled ? " enabled" : " disabled") + " on port " + protocol.port);
                    }

                    foreach (Profile profile in device.GetProfiles())
                    {
                        // Each profile costs one extra GetStreamURI request, made with the token
                        // just read from GetProfiles.
                        Console.WriteLine("  profile " + profile.name + " (" + profile.token + "): " + device.GetStreamURI(profile.token).uri);
                    }
                }
                catch (Onvif.Exception fault)
                {
                    Console.WriteLine("  fault: status " + fault.statusCode + ", code " + fault.code.value + ", subcode " +
                                      fault.code.subCode + ", reason " + fault.reason);
                }
            }
            // Returns 0 even when no camera answered.
            return 0;
        }
    }
}

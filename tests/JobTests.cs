using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Onvif;
using Stubs;
using Xunit;

namespace Tests
{
    // One class, so that its tests run one after the other: only one stand-in camera listens on 3702.
    public class JobTests
    {
        private const int PORT = 18080;
        /// <summary>
        /// Must match PORT. The camera builds its loopback XAddr from the port, so changing one
        /// without the other breaks the service assertion.
        /// </summary>
        private const string SERVICE = "http://127.0.0.1:18080/onvif/device_service";

        /// <summary>
        /// Finds the running stand-in camera as a caller does. Discover() shows the demo notice on
        /// about one probe in five; a timer on this thread closes it as a user would.
        /// </summary>
        private static Device Discover()
        {
            Environment.SetEnvironmentVariable("ONVIF_DISCOVERY_ADDRESS", "127.0.0.1");
            Discovery discovery = new Discovery();
            List<Device> devices = new List<Device>();
            discovery.DeviceDiscovered += device => { lock (devices) devices.Add(device); };

            // A Windows Forms timer ticks only while this thread pumps messages, for example
            // inside a modal form's loop. If Discover shows nothing, the timer never fires and is
            // simply disposed.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                // The open forms are copied before closing, because closing a form removes it from
                // Application.OpenForms while it is being enumerated.
                timer.Tick += (sender, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); };
                timer.Start();
                discovery.Discover();
            }

            // Allows half a second for replies. Assert.Single fails on zero devices and also on
            // two, such as a duplicate answer. The lock is released when the return leaves it.
            Thread.Sleep(500);
            lock (devices) return Assert.Single(devices);
        }

        /// <summary>
        /// The password is not checked here, because the stub answers GetSystemDateAndTime without
        /// authentication. A wrong password only surfaces on the first authenticated call.
        /// </summary>
        private static Device SignIn(string password)
        {
            Device device = Discover();
            device.SetCredentials("admin", password);
            device.SynchronizeTime();
            return device;
        }

        [Fact]
        public void Discover_raises_the_camera_with_its_name_and_first_usable_address()
        {
            using (Camera camera = new Camera("admin", "secret", "Lobby Camera 2", PORT))
            {
                camera.Start();
                Device device = Discover();

                Assert.Equal("Lobby Camera 2", device.name);
                // Expects the reachable loopback address, not the 169.254 one that the camera
                // lists first.
                Assert.Equal("127.0.0.1:18080", device.ipAddress);
                Assert.Equal(SERVICE, device.service);
            }
        }

        [Fact]
        public void GetAllNetworkInterfaces_includes_loopback()
        {
            NetworkInterface[] interfaces = new Discovery().GetAllNetworkInterfaces();

            Assert.Contains(interfaces, i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        }

        [Fact]
        public void SynchronizeTime_stamps_tokens_with_a_skewed_camera_clock()
        {
            // The camera's clock runs 3600 s ahead, far outside the stub's 60 s window. A token
            // stamped with local time is refused until SynchronizeTime has run.
            using (Camera camera = new Camera("admin", "secret", "Skewed", PORT, 3600))
            {
                camera.Start();
                Device device = Discover();
                device.SetCredentials("admin", "secret");

                Onvif.Exception refused = Assert.Throws<Onvif.Exception>(() => device.GetInformation());
                Assert.Equal("ter:NotAuthorized", refused.code.subCode);

                device.SynchronizeTime();
                Assert.Equal(Camera.Model, device.GetInformation().model);
            }
        }

        [Fact]
        public void GetInformation_returns_the_camera_fields()
        {
            using (Camera camera = new Camera("admin", "secret", "Info", PORT))
            {
                camera.Start();
                DeviceInformation information = SignIn("secret").GetInformation();

                Assert.Equal(Camera.Manufacturer, information.manufacturer);
                Assert.Equal(Camera.Model, information.model);
                Assert.Equal(Camera.FirmwareVersion, information.firmwareVersion);
                Assert.Equal(camera.SerialNumber, information.serialNumber);
                Assert.Equal(Camera.HardwareId, information.hardwareId);
            }
        }

        [Fact]
        public void GetNetworkProtocols_returns_each_protocol_in_order()
        {
            using (Camera camera = new Camera("admin", "secret", "Protocols", PORT))
            {
                camera.Start();
                List<NetworkProtocol> protocols = SignIn("secret").GetNetworkProtocols();

                // bool.ToString gives "True" or "False". Order matters, because the sequences are
                // compared element by element.
                Assert.Equal(new[] { "HTTP:True:18080", "RTSP:True:554", "HTTPS:False:443" },
                             protocols.Select(p => p.name + ":" + p.enabled + ":" + p.port));
            }
        }

        [Fact]
        public void GetProfiles_returns_names_and_tokens_in_order()
        {
            using (Camera camera = new Camera("admin", "secret", "Profiles", PORT))
            {
                camera.Start();
                List<Profile> profiles = SignIn("secret").GetProfiles();

                // Compares token/name pairs in the camera's order, for example
                // Profile_1/MainStream first.
                Assert.Equal(Camera.Profiles.Select(p => p[0] + "/" + p[1]), profiles.Select(p => p.token + "/" + p.name));
            }
        }

        [Fact]
        public void GetStreamURI_returns_the_profile_uri_and_faults_on_an_unknown_token()
        {
            using (Camera camera = new Camera("admin", "secret", "Streams", PORT))
            {
                camera.Start();
                Device device = SignIn("secret");

                foreach (Profile profile in device.GetProfiles())
                {
                    MediaUri mediaUri = device.GetStreamURI(profile.token);
                    Assert.Equal("rtsp://127.0.0.1:554/" + profile.token, mediaUri.uri);
                    Assert.False(mediaUri.invalidAfterConnect);
                    Assert.True(mediaUri.invalidAfterReboot);
                    Assert.Equal("PT60S", mediaUri.timeout);
                }

                // An unknown token makes the camera fault with InvalidArgVal, and its reason
                // quotes the token.
                Onvif.Exception fault = Assert.Throws<Onvif.Exception>(() => device.GetStreamURI("Missing"));
                Assert.Equal("ter:InvalidArgVal", fault.code.subCode);
                Assert.Contains("Missing", fault.reason);
            }
        }

        [Fact]
        public void A_wrong_password_throws_the_camera_fault()
        {
            using (Camera camera = new Camera("admin", "secret", "Guarded", PORT))
            {
                camera.Start();
                Device device = SignIn("wrong");

                Onvif.Exception fault = Assert.Throws<Onvif.Exception>(() => device.GetProfiles());
                // "BadRequest" is the name of HTTP status 400, which the stub sends with every
                // fault.
                Assert.Equal("BadRequest", fault.statusCode);
                Assert.Equal("env:Sender", fault.code.value);
                Assert.Equal("ter:NotAuthorized", fault.code.subCode);
                Assert.Equal("Sender not authorized", fault.reason);
            }
        }
    }
}

/*
 * Runs OnvifStdOperations and BrilariaOnvifCamera against a Python ONVIF camera process.
 * CameraFixture starts it once, and every test of OnvifCameraTests shares it; it runs with user
 * admin, password admin, a clock one hour ahead and RTSP on port 8554. Because one process serves
 * all tests, the PTZ tests first set a known position before moving. Two tests use CameraAnswering
 * instead, a raw TCP listener that replays one fixed HTTP reply, to check how replies without a
 * Content-Length are read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Onvif;
using WeldaVel;
using Xunit;

namespace WeldaVel.Tests
{
    /// <summary>
    /// Starts stubs/onvif_camera.py on a free loopback port, with its clock one hour ahead.
    /// </summary>
    public class CameraFixture : IDisposable
    {
        public readonly int Port;
        private readonly Process m_stub;

        public CameraFixture()
        {
            this.Port = Temp.FreePort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so it is trimmed before GetDirectoryName, which
            // would otherwise only strip that separator; each pass climbs one folder until
            // stubs/onvif_camera.py is found.
            while (!File.Exists(Path.Combine(dir, "stubs", "onvif_camera.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // The clock offset of 3600 seconds and the RTSP port 8554 given here are the values
            // the tests expect back in timeOffset and in the stream URIs.
            ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "onvif_camera.py") + "\" --port " + this.Port + " --user admin --password admin --clock-offset 3600 --rtsp-port 8554");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Reading the first output line blocks the fixture until the process listens, so no
            // test connects too early.
            this.m_stub = Process.Start(start);
            this.m_stub.StandardOutput.ReadLine(); // the stand-in prints one line once it listens
        }

        /// <summary>
        /// The defaults give a camera that authenticates as admin; tests pass another password, or
        /// auth: false, to get a refused request.
        /// </summary>
        public BrilariaOnvifCamera Camera(string password = "admin", bool auth = true)
        {
            return new BrilariaOnvifCamera("127.0.0.1", this.Port, "admin", password, auth);
        }

        public void Dispose()
        {
            // xUnit disposes the class fixture after the last test of the class, and that ends the
            // process.
            this.m_stub.Kill();
        }
    }

    public class OnvifCameraTests : IClassFixture<CameraFixture>
    {
        private readonly CameraFixture m_fixture;
        private readonly OnvifStdOperations m_onvif = new OnvifStdOperations();
        private string m_response;

        public OnvifCameraTests(CameraFixture fixture)
        {
            this.m_fixture = fixture;
        }

        private BrilariaOnvifCamera FilledCamera()
        {
            BrilariaOnvifCamera camera = this.m_fixture.Camera();
            camera.FillInitInfo();
            return camera;
        }

        [Fact]
        public void ConstructorKeepsTheClockOffsetAndTheAuthenticationChoice()
        {
            BrilariaOnvifCamera camera = this.m_fixture.Camera();
            // The constructor alone fills timeOffset; the range allows ten seconds either side of
            // the 3600-second offset.
            Assert.InRange(camera.timeOffset.TotalSeconds, 3590, 3610);
            Assert.True(camera.authentication);
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetDeviceInformation(camera, 5, out this.m_response));

            BrilariaOnvifCamera noAuth = this.m_fixture.Camera(auth: false);
            Assert.False(noAuth.authentication);
            // With authentication off, the same request comes back as AUTHENTICATION_ERROR.
            Assert.Equal(ONVIF_RETURN.AUTHENTICATION_ERROR, this.m_onvif.GetDeviceInformation(noAuth, 5, out this.m_response));
        }

        [Fact]
        public void FillInitInfoFillsServicesProfilesRelaysInputsAndPresets()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();

            // Each service is reduced to the path of its XAddr.
            Assert.Equal("/onvif/device_service", camera.deviceService);
            Assert.Equal("/onvif/media", camera.mediaService);
            Assert.Equal("/onvif/ptz", camera.ptzService);
            Assert.Equal("/onvif/io", camera.deviceIOService);

            // After Sort the profiles run in reverse of the reply: order 2, 1, 0 shows that
            // profile_3 was listed last but now comes first.
            Assert.Equal(new[] { "profile_3", "profile_2", "profile_1" }, camera.profiles.Select(p => p.token));
            Assert.Equal(new[] { 2, 1, 0 }, camera.profiles.Select(p => p.order));
            Assert.Equal(new[] { 640, 480, 10 }, new[] { camera.profiles[0].width, camera.profiles[0].height, camera.profiles[0].fps });
            // The URI keeps its port 8554, which also lands in the port field.
            Assert.Equal("rtsp://127.0.0.1:8554/profile_3", camera.profiles[0].url);
            Assert.Equal(8554, camera.profiles[0].port);
            // getFirstToken gives profile_1, the profile with order 0, not the token of
            // profiles[0].
            Assert.Equal("profile_1", camera.profiles.getFirstToken());

            Assert.Equal(new[] { "RelayOutput_1", "RelayOutput_2" }, camera.saRelayOutputs);
            Assert.Equal(2, camera.nRelayOutputs);
            Assert.Equal(new[] { "DigitalInput_1", "DigitalInput_2" }, camera.saDigitalInputs);
            // Both presets carry profile_1, the token FillInitInfo used when asking for presets.
            Assert.Equal(new[] { "1/Home/profile_1", "2/Door/profile_1" }, camera.m_presets.Select(p => p.m_sPresetToken + "/" + p.m_sName + "/" + p.m_sProfileToken));
        }

        [Fact]
        public void DeviceInformationAndStreamUri()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetDeviceInformation(camera, 5, out this.m_response));
            Assert.Contains("Manufacturer>Stand-in<", this.m_response);

            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetStreamURI(camera, "profile_2", "RTSP", 5, out this.m_response));
            Assert.Contains("rtsp://127.0.0.1:8554/profile_2", this.m_response);
            // An unknown profile token gives UNKOWN_ERROR rather than OK.
            Assert.Equal(ONVIF_RETURN.UNKOWN_ERROR, this.m_onvif.GetStreamURI(camera, "nope", "RTSP", 5, out this.m_response));
        }

        [Fact]
        public void CreatedUserIsListed()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.CreateUsers(camera, "operator", "secret", "Operator", 5, out this.m_response));
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetUsers(camera, 5, out this.m_response));
            Assert.Contains("<tt:Username>operator</tt:Username>", this.m_response);

            // XML special characters in a new user's name and password reach the camera as they are.
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.CreateUsers(camera, "ops&co", "p<w>", "Operator", 5, out this.m_response));
            this.m_onvif.GetUsers(camera, 5, out this.m_response);
            // In the returned list the & comes back escaped as &amp;, and logging in with the raw
            // name and password confirms the values that were stored.
            Assert.Contains("<tt:Username>ops&amp;co</tt:Username>", this.m_response);
            BrilariaOnvifCamera newUser = new BrilariaOnvifCamera("127.0.0.1", this.m_fixture.Port, "ops&co", "p<w>", true);
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetDeviceInformation(newUser, 5, out this.m_response));
        }

        [Fact]
        public void RelayStateNeedsAKnownToken()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.SetRelayOutputState(camera, "RelayOutput_1", "active", 5, out this.m_response));
            // A relay token the camera does not list gives UNKOWN_ERROR.
            Assert.Equal(ONVIF_RETURN.UNKOWN_ERROR, this.m_onvif.SetRelayOutputState(camera, "RelayOutput_9", "active", 5, out this.m_response));
        }

        [Fact]
        public void AbsoluteRelativeAndPresetMovesShowInTheStatus()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();
            // Setting an absolute position first makes the result independent of earlier tests: a
            // start of (0.25, -0.5, zoom 0) moved by (0.5, 0.25, 0.5) gives pan 0.75, tilt -0.25
            // and zoom 0.5.
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.SetPTZStatus(camera, 5, out this.m_response, "profile_1", 0.25f, -0.5f, 0f));
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.RelativeMove(camera, 5, out this.m_response, "profile_1", 0.5f, 0.25f, 0.5f));
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetPTZStatus(camera, 5, out this.m_response, "profile_1"));
            Assert.Contains("<tt:Position><tt:PanTilt x=\"0.75\" y=\"-0.25\"/><tt:Zoom x=\"0.5\"/>", this.m_response);

            // Preset 2 is Door and moves to pan 0.5, tilt -0.25 and zoom 0.2; preset 9 does not
            // exist.
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GoToPreset(camera, 5, out this.m_response, "profile_1", "2"));
            this.m_onvif.GetPTZStatus(camera, 5, out this.m_response, "profile_1");
            Assert.Contains("<tt:Position><tt:PanTilt x=\"0.5\" y=\"-0.25\"/><tt:Zoom x=\"0.2\"/>", this.m_response);
            Assert.Equal(ONVIF_RETURN.UNKOWN_ERROR, this.m_onvif.GoToPreset(camera, 5, out this.m_response, "profile_1", "9"));
        }

        [Fact]
        public void ContinuousMoveRunsUntilStop()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();
            // After the reset to zero, MoveDomo leaves the pan-tilt status at MOVING until
            // StopDomo; the status then reads IDLE, and the position no longer starts with x="0",
            // so the camera moved in between.
            this.m_onvif.SetPTZStatus(camera, 5, out this.m_response, "profile_1", 0f, 0f, 0f);
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.MoveDomo(camera, 5, out this.m_response, "profile_1", 0.5f, 0f, 0f, 0));
            this.m_onvif.GetPTZStatus(camera, 5, out this.m_response, "profile_1");
            Assert.Contains("<tt:PanTilt>MOVING</tt:PanTilt>", this.m_response);

            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.StopDomo(camera, 5, out this.m_response, "profile_1"));
            this.m_onvif.GetPTZStatus(camera, 5, out this.m_response, "profile_1");
            Assert.Contains("<tt:PanTilt>IDLE</tt:PanTilt>", this.m_response);
            Assert.DoesNotContain("<tt:PanTilt x=\"0\"", this.m_response);
        }

        [Fact]
        public void PtzConfigurations()
        {
            BrilariaOnvifCamera camera = this.FilledCamera();
            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetConfigurations(camera, 5, out this.m_response));
            Assert.Contains("PTZConfiguration token=\"PTZConfig_1\"", this.m_response);
        }

        /// <summary>
        /// A camera that answers every request with the same reply, then closes the connection.
        /// </summary>
        private static int CameraAnswering(string reply)
        {
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint once the listener has started.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                // The loop serves one connection at a time for the rest of the run; IsBackground
                // keeps the thread from holding the process open.
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        byte[] buffer = new byte[65536];
                        string request = "";
                        // A request may arrive in several reads, so text is gathered until the
                        // closing tag of the SOAP envelope appears; only then is the reply sent.
                        while (!request.Contains("</s:Envelope>"))
                            request += Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length));
                        byte[] answer = Encoding.ASCII.GetBytes(reply);
                        // Disposing the client right after the write closes the connection, and
                        // that is the only end marker the Connection: close reply has.
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReplyWithoutContentLengthIsReadToItsEnd(bool chunked)
        {
            string body = "<env:Envelope xmlns:env=\"http://www.w3.org/2003/05/soap-envelope\"><env:Body><tds:GetDeviceInformationResponse xmlns:tds=\""
                + OnvifStdOperations.xmlDeviceService + "\"><tds:Manufacturer>Far</tds:Manufacturer></tds:GetDeviceInformationResponse></env:Body></env:Envelope>";
            // The chunked reply sends the body as a 16-byte chunk, sized 10 in hex, then the rest
            // with its length in hex, and ends with a zero-size chunk; the other reply gives no
            // length at all and ends when the connection closes.
            string reply = chunked
                ? "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n10\r\n" + body.Substring(0, 16) + "\r\n" + (body.Length - 16).ToString("x") + "\r\n" + body.Substring(16) + "\r\n0\r\n\r\n"
                : "HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n" + body;
            BrilariaOnvifCamera camera = new BrilariaOnvifCamera("127.0.0.1", CameraAnswering(reply), "admin", "admin", true);

            Assert.Equal(ONVIF_RETURN.OK, this.m_onvif.GetDeviceInformation(camera, 5, out this.m_response));
            // Reading Far back shows the body was reassembled intact in both cases.
            Assert.Equal("Far", BrilariaSoap.GetNodesFromSOAPMessage(this.m_response, "Manufacturer", OnvifStdOperations.xmlDeviceService).Item(0).InnerText);
        }

        [Fact]
        public void WrongPasswordAndSilentPortAreReported()
        {
            Assert.Equal(ONVIF_RETURN.AUTHENTICATION_ERROR, this.m_onvif.GetDeviceInformation(this.m_fixture.Camera("wrong"), 5, out this.m_response));

            BrilariaOnvifCamera silent = new BrilariaOnvifCamera("127.0.0.1", Temp.FreePort(), "admin", "admin", true);
            // Nothing listens on a fresh free port, and with a one-second timeout the call reports
            // TIMEOUT_REACHED.
            Assert.Equal(ONVIF_RETURN.TIMEOUT_REACHED, this.m_onvif.GetDeviceInformation(silent, 1, out this.m_response));
        }
    }
}

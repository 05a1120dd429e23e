/*
 * Unit tests for the utility classes: URL splitting, character checks, maximizing a process
 * window, ONVIF profile-list sorting and lookups, the profile recommendation rule, SOAP/HTTP error
 * detection and XML character stripping. Each test builds its inputs directly, and no state is
 * shared between tests.
 */
using System.Diagnostics;
using System.Linq;
using WeldaVel;
using Xunit;

namespace WeldaVel.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// The third case has a host name rather than an IP address, and the expected result is
        /// null address, port -1 and null path.
        /// </summary>
        [Theory]
        [InlineData("http://192.168.1.10:8080/onvif/device_service", "192.168.1.10", 8080, "/onvif/device_service")]
        [InlineData("http://192.168.1.10/onvif/media", "192.168.1.10", 80, "/onvif/media")]
        [InlineData("http://camera.local:8080/onvif", null, -1, null)]
        public void GetDataFromURL(string url, string ip, int port, string webService)
        {
            string gotIp, gotWebService;
            int gotPort;
            // The 80 passed here is the fallback port. The second case has no port in its URL and
            // expects 80.
            BrilariaUtils.GetDataFromURL(url, out gotIp, out gotPort, 80, out gotWebService);
            // Comparing the three results as one array makes a failure show every value at once.
            Assert.Equal(new object[] { ip, port, webService }, new object[] { gotIp, gotPort, gotWebService });
        }

        [Fact]
        public void CharacterChecks()
        {
            Assert.True(BrilariaUtils.ContainsUnicodeCharacter("camera \u20ac"));
            Assert.False(BrilariaUtils.ContainsUnicodeCharacter("c\u00e1mara"));
            Assert.True(BrilariaUtils.ContainsIllegalCharacters("a/b", new[] { '/', ':' }));
            Assert.False(BrilariaUtils.ContainsIllegalCharacters("ab", new[] { '/', ':' }));
        }

        [Fact]
        public void MaximizeApplicationRunsThroughTheUser32StandIn()
        {
            string name = Process.GetCurrentProcess().ProcessName;
            Assert.NotEmpty(Process.GetProcessesByName(name));
            BrilariaUtils.MaximizeApplication(name);
        }

        /// <summary>
        /// The order field defaults to -1. The URL ends in the token, so getPortOfURLAsText can
        /// tell profiles apart by URL.
        /// </summary>
        private static BrilariaOnvifProfile Profile(string token, int width, int height, int order = -1)
        {
            BrilariaOnvifProfile profile = new BrilariaOnvifProfile();
            profile.token = token;
            profile.width = width;
            profile.height = height;
            profile.order = order;
            profile.url = "rtsp://10.0.0.1:554/" + token;
            profile.port = 554;
            return profile;
        }

        [Fact]
        public void ProfilesSortByRankWithUnknownSizesLast()
        {
            BrilariaOnvifProfileList profiles = new BrilariaOnvifProfileList();
            profiles.Add(Profile("unknown", -1, -1, 0));
            profiles.Add(Profile("full", 1920, 1080, 1));
            profiles.Add(Profile("vga", 640, 480, 2));
            profiles.Add(Profile("hd", 1280, 720, 3));
            // The sort ranks by size, smallest first, whatever the order values are. The 640x480,
            // 1280x720 and 1920x1080 profiles come first, and the -1 by -1 profile goes last.
            profiles.Sort();
            Assert.Equal(new[] { "vga", "hd", "full", "unknown" }, profiles.Select(p => p.token));

            // The sorted list ends with "unknown", yet getFirstToken returns it, so the token is
            // not taken from the list's first element.
            Assert.Equal("unknown", profiles.getFirstToken());
            Assert.Equal("554", profiles.getPortOfURLAsText("rtsp://10.0.0.1:554/hd"));
            // A URL that matches no profile gives an empty string, not an exception.
            Assert.Equal("", profiles.getPortOfURLAsText("rtsp://10.0.0.1:554/other"));
            profiles.setModelToProfiles(BrilariaChannelType.PTZ);
            Assert.All(profiles, p => Assert.Equal(BrilariaChannelType.PTZ, p.model));
            // The text numbers profiles from 1 and separates its fields with '\n'.
            Assert.StartsWith("[1]:\nToken: vga\n", profiles.ToString());
            Assert.Equal("", new BrilariaOnvifProfileList().getFirstToken());
        }

        [Fact]
        public void CanBeRecommended()
        {
            // With true, 1280x720 is rejected and 640x480 is accepted. An unknown size is rejected
            // even with false.
            Assert.True(Profile("hd", 1280, 720).canBeRecommended(false));
            Assert.False(Profile("hd", 1280, 720).canBeRecommended(true));
            Assert.True(Profile("vga", 640, 480).canBeRecommended(true));
            Assert.False(Profile("unknown", -1, -1).canBeRecommended(false));
        }

        [Fact]
        public void SoapErrors()
        {
            string description = null;
            string fault = "HTTP/1.1 400 Bad Request\r\n\r\n<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><s:Fault><s:Code><s:Value>s:Sender</s:Value>"
                + "<s:Subcode><s:Value>ter:NotAuthorized</s:Value></s:Subcode></s:Code></s:Fault></s:Body></s:Envelope>";
            Assert.True(BrilariaSoap.isSOAPError(fault, ref description));
            Assert.Equal("ter:NotAuthorized", description);

            Assert.True(BrilariaSoap.isSOAPError("HTTP/1.1 401 Unauthorized\r\n\r\n", ref description));
            Assert.Equal("httpError= 401", description);

            // The description held "httpError= 401" from the previous call, so a non-error reply
            // must also reset it to null.
            Assert.False(BrilariaSoap.isSOAPError("HTTP/1.1 200 OK\r\n\r\n<a/>", ref description));
            Assert.Null(description);
        }

        [Fact]
        public void RemoveIllegalXMLCharactersKeepsOnlyLegalCharacters()
        {
            // The control character 0x01 is removed while the tab is kept.
            Assert.Equal("a\tb", BrilariaXML.RemoveIllegalXMLCharacters("a\u0001\tb"));
            // A character above 0xFFFF keeps both its halves; a half alone is dropped.
            Assert.Equal("a\U0001F600b", BrilariaXML.RemoveIllegalXMLCharacters("a\U0001F600\uD83Db"));
        }
    }
}

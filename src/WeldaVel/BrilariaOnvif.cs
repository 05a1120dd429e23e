/*
 * Runs the ONVIF requests for one camera in a fixed order on a single OnvifStdOperations, each
 * with a five-second timeout, and writes the answers into the camera object passed in.
 * Capabilities give the service paths, and the profiles reply gives one profile per node; each
 * profile then asks for its own RTSP stream URI. The relay and input replies give token lists.
 * Presets come last because they need both the PTZ path and a profile token that earlier steps of
 * the same call filled in.
 */
using System.Xml;

namespace WeldaVel
{
    /// <summary>
    /// Fills a camera's service paths, profiles, relay outputs, digital inputs and PTZ presets
    /// from its ONVIF answers. A step whose request does not return OK leaves its fields as they
    /// were.
    /// </summary>
    public class BrilariaOnvif
    {
        private const int timeoutSeconds = 5;
        /// <summary>
        /// Handed to GetDataFromURL as the port to use for a stream URI that names none; 554 is the
        /// usual RTSP port.
        /// </summary>
        private const int defaultRTSPPort = 554;

        public void FillInfoFromCapabilites(BrilariaOnvifCamera cam)
        {
            Onvif.OnvifStdOperations onvifOperations = new Onvif.OnvifStdOperations();
            string response;

            if (onvifOperations.GetCapabilities(cam, timeoutSeconds, out response) == ONVIF_RETURN.OK)
            {
                // Only the path of each XAddr is kept; the requests go to the camera's ip and port.
                cam.deviceService = this.GetServicePath(response, "Device");
                cam.mediaService = this.GetServicePath(response, "Media");
                cam.ptzService = this.GetServicePath(response, "PTZ");
                cam.deviceIOService = this.GetServicePath(response, "DeviceIO");
            }

            if (onvifOperations.GetProfiles(cam, timeoutSeconds, out response) == ONVIF_RETURN.OK)
            {
                XmlNodeList profileNodes = BrilariaSoap.GetNodesFromSOAPMessage(response, "Profiles", Onvif.OnvifStdOperations.xmlMediaService);
                string ns = Onvif.OnvifStdOperations.xmlOnvifSchema;

                for (int order = 0; profileNodes != null && order < profileNodes.Count; order++)
                {
                    XmlNode profileNode = profileNodes[order];
                    BrilariaOnvifProfile profile = new BrilariaOnvifProfile();
                    profile.token = profileNode.Attributes["token"].Value;
                    // order keeps the profile's position in the camera's reply, and the later Sort
                    // does not change it; the first profile listed gets 0.
                    profile.order = order;

                    XmlNode encoder = profileNode["VideoEncoderConfiguration", ns];
                    if (encoder != null)
                    {
                        // Width and height come from Resolution and the frame rate from
                        // RateControl's FrameRateLimit, all in the ONVIF schema namespace; a 640
                        // by 480 profile at 10 fps yields width 640, height 480 and fps 10.
                        profile.width = int.Parse(BrilariaXML.getValueFromXMLChildNode(encoder["Resolution", ns], "Width"));
                        profile.height = int.Parse(BrilariaXML.getValueFromXMLChildNode(encoder["Resolution", ns], "Height"));
                        profile.fps = int.Parse(BrilariaXML.getValueFromXMLChildNode(encoder["RateControl", ns], "FrameRateLimit"));
                    }

                    string uriResponse;
                    // When the stream URI request fails, the profile is still added, with url and
                    // port as they were when it was created.
                    if (onvifOperations.GetStreamURI(cam, profile.token, "RTSP", timeoutSeconds, out uriResponse) == ONVIF_RETURN.OK)
                    {
                        XmlNodeList uriNodes = BrilariaSoap.GetNodesFromSOAPMessage(uriResponse, "MediaUri", Onvif.OnvifStdOperations.xmlMediaService);
                        if (uriNodes != null)
                        {
                            string ip, webService;
                            profile.url = BrilariaXML.getValueFromXMLChildNode(uriNodes[0], "Uri");
                            BrilariaUtils.GetDataFromURL(profile.url, out ip, out profile.port, defaultRTSPPort, out webService);
                        }
                    }

                    cam.profiles.Add(profile);
                }

                // The best ranked profile comes first.
                cam.profiles.Sort();
            }

            if (onvifOperations.GetRelayOutputs(cam, timeoutSeconds, out response) == ONVIF_RETURN.OK)
            {
                // GetTokens returns an empty array rather than null when no RelayOutputs node is
                // found, so nRelayOutputs becomes 0 in that case.
                cam.saRelayOutputs = this.GetTokens(response, "RelayOutputs", Onvif.OnvifStdOperations.xmlDeviceService);
                cam.nRelayOutputs = cam.saRelayOutputs.Length;
            }

            if (onvifOperations.GetDigitalInputs(cam, timeoutSeconds, out response) == ONVIF_RETURN.OK)
            {
                // Digital inputs are looked up in the device IO namespace, unlike relays, and no
                // count field is set for them.
                cam.saDigitalInputs = this.GetTokens(response, "DigitalInputs", Onvif.OnvifStdOperations.xmlDeviceIOService);
            }

            // All presets are requested for this one profile token, and each preset records it.
            string profileToken = cam.profiles.getFirstToken();
            if (cam.ptzService != "" && onvifOperations.GetPresets(cam, timeoutSeconds, out response, profileToken) == ONVIF_RETURN.OK)
            {
                XmlNodeList presetNodes = BrilariaSoap.GetNodesFromSOAPMessage(response, "Preset", Onvif.OnvifStdOperations.xmlOnvifPtz);
                // No Preset node gives an empty array, so m_presets is non-null whenever this
                // request returns OK.
                cam.m_presets = new BrilariaOnvifPreset[presetNodes == null ? 0 : presetNodes.Count];
                for (int i = 0; i < cam.m_presets.Length; i++)
                {
                    cam.m_presets[i] = new BrilariaOnvifPreset(presetNodes[i].Attributes["token"].Value, BrilariaXML.getValueFromXMLChildNode(presetNodes[i], "Name"), profileToken);
                }
            }
        }

        /// <summary>
        /// Gives the path part of the service's XAddr, for example "/onvif/media", or "" when the
        /// reply has no such service.
        /// </summary>
        private string GetServicePath(string capabilities, string service)
        {
            XmlNodeList nodes = BrilariaSoap.GetNodesFromSOAPMessage(capabilities, service, Onvif.OnvifStdOperations.xmlOnvifSchema);
            if (nodes == null)
                return "";

            string ip, webService;
            int port;
            // The ip and port read from the XAddr are thrown away; 80 is only the default handed
            // to the URL parser.
            BrilariaUtils.GetDataFromURL(BrilariaXML.getValueFromXMLChildNode(nodes[0], "XAddr"), out ip, out port, 80, out webService);
            return webService ?? "";
        }

        private string[] GetTokens(string response, string xmlField, string xmlns)
        {
            XmlNodeList nodes = BrilariaSoap.GetNodesFromSOAPMessage(response, xmlField, xmlns);
            // Tokens keep the order in which the nodes appear in the reply.
            string[] tokens = new string[nodes == null ? 0 : nodes.Count];
            for (int i = 0; i < tokens.Length; i++)
            {
                tokens[i] = nodes[i].Attributes["token"].Value;
            }
            return tokens;
        }
    }
}

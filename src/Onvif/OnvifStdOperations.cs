/*
 * Builds ONVIF SOAP requests for a camera, sends them and turns the reply into an ONVIF_RETURN
 * code. Each public operation pairs a body builder with a service kind and an action name, then
 * hands them to DoAction. DoAction calls DoActionOnce and repeats the call once on an
 * authentication or unknown error. DoActionOnce wraps the body through BuildOnvifMessage, which
 * adds a SOAP envelope, an optional WS-Security header and a raw HTTP/1.1 POST header. It then
 * sends the request through BrilariaSoap and maps SOAP faults with GetOnvifError. The raw reply
 * text goes back to the caller through the out parameter.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml.XPath;
using Microsoft.VisualBasic;
using System.Threading;
using WeldaVel;
using static Microsoft.VisualBasic.Strings;

namespace Onvif
{
    internal class OnvifStdOperations
    {
        /// <summary>
        /// Namespace URIs written into the xmlns attributes of the generated elements. The WSS
        /// values fill the Security header's namespaces and its Password Type and Nonce
        /// EncodingType attributes.
        /// </summary>
        public const string xmlSOAPEnvelope = "http://www.w3.org/2003/05/soap-envelope";
        public const string xmlDiscovery = @"http://schemas.xmlsoap.org/ws/2005/04/discovery";
        public const string xmlAddressing = @"http://schemas.xmlsoap.org/ws/2004/08/addressing";
        public const string xmlSchema = "http://www.w3.org/2001/XMLSchema";
        public const string xmlSchemaInstance = "http://www.w3.org/2001/XMLSchema-instance";
        public const string xmlDeviceService = "http://www.onvif.org/ver10/device/wsdl";
        public const string xmlMediaService = "http://www.onvif.org/ver10/media/wsdl";
        public const string xmlOnvifSchema = "http://www.onvif.org/ver10/schema";
        public const string xmlOnvifNetwork = "http://www.onvif.org/ver10/network/wsdl";
        public const string xmlOnvifPtz = "http://www.onvif.org/ver20/ptz/wsdl";
        public const string xmlWSS = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string xmlWSSTokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";
        public const string xmlWSSEncoding = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
        public const string xmlWSSUtility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string xmlDeviceIOService = "http://www.onvif.org/ver10/deviceIO/wsdl";       

        /// <summary>
        /// Seconds to wait for the camera's clock when the time offset is read.
        /// </summary>
        public const int dateAndTimeTimeoutSeconds = 5;

        /// <summary>
        /// Runs DoActionOnce and, when the result is AUTHENTICATION_ERROR or UNKOWN_ERROR, runs it
        /// a second time with the same arguments. Any other code, including TIMEOUT_REACHED, is
        /// returned at once without a retry.
        /// </summary>
        private WeldaVel.ONVIF_RETURN DoAction(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, ONVIF_SERVICE os, string opXML, string actId)
        {
            WeldaVel.ONVIF_RETURN rc = DoActionOnce(onvifCam, timeoutSeconds, out response, os, opXML, actId);

            //Sometimes, some Onvif vendors reject the attempt with AUTHENTICATION_ERROR or UNKOWN_ERROR diminishing
            //the robustness of the operations. The first error happens sometimes with Samnsung cameras with router replay.
            //The second one happens sometimes with cameras that need time sincronization. In both cases a silmple retry seems to work.
            if (rc == WeldaVel.ONVIF_RETURN.AUTHENTICATION_ERROR || rc == WeldaVel.ONVIF_RETURN.UNKOWN_ERROR)
            {
                // DoActionOnce rebuilds the whole message on each call, so this retry carries a
                // new nonce and Created time.
                Thread.Sleep(200);
                rc = DoActionOnce(onvifCam, timeoutSeconds, out response, os, opXML, actId);
            }

            // After a retry, the second attempt's code and response replace the first ones,
            // whatever they are. No third attempt is made.
            return rc;
        }

        /// <summary>
        /// Validates the camera, builds the full HTTP+SOAP text, sends it with a timeout in seconds
        /// and classifies the reply. An empty reply means TIMEOUT_REACHED. A reply that
        /// BrilariaSoap flags as a SOAP error goes through GetOnvifError. Any other reply is OK.
        /// </summary>
        private WeldaVel.ONVIF_RETURN DoActionOnce(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, ONVIF_SERVICE os, string opXML, string actId)
        {
            try
            {
                string onvifMessage = null;
                string error = null;

                // Set first so the out parameter holds a value on every early return.
                response = "";

                if (onvifCam == null)
                {
                    return WeldaVel.ONVIF_RETURN.UNKOWN_ERROR;
                }

                // A camera with no address, or with port -1, is never contacted and fails as
                // UNKOWN_ERROR. Because of that code, DoAction checks it twice.
                if (String.IsNullOrEmpty(onvifCam.ip) || onvifCam.onvifPort == -1)
                {
                    return WeldaVel.ONVIF_RETURN.UNKOWN_ERROR;
                }
      
                onvifMessage = this.BuildOnvifMessage(onvifCam, os, opXML, actId);
                // Every send waits 100 ms first, and this includes the retry from DoAction, which
                // also waits its own 200 ms.
                System.Threading.Thread.Sleep(100);
                response = BrilariaSoap.SendSOAPWithAnswer(onvifCam.ip, onvifCam.onvifPort, onvifMessage, timeoutSeconds);

                if (response.Equals(""))
                {
                    return WeldaVel.ONVIF_RETURN.TIMEOUT_REACHED;
                }
                else if(BrilariaSoap.isSOAPError(response, ref error))
                {
                    return this.GetOnvifError(error);
                }
                else
                {
                    return WeldaVel.ONVIF_RETURN.OK;
                }
            }
            catch
            {
                // Any exception, whether from a builder, GetOnvifError or the transport, ends
                // here. It yields an empty response and UNKOWN_ERROR, so DoAction retries it once.
                response = "";
                return WeldaVel.ONVIF_RETURN.UNKOWN_ERROR;
            }
        }

        /// <summary>
        /// Reads the camera's system clock through the device service. Like every operation, it is
        /// signed when authentication is on, using whatever timeOffset the camera holds at that
        /// moment.
        /// </summary>
        public WeldaVel.ONVIF_RETURN GetDateAndTime(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.DEVICE, this.BuildGetDateAndTimeXML(), "GetSystemDateAndTime");
        }        

        public WeldaVel.ONVIF_RETURN GetDeviceInformation(BrilariaOnvifCamera onvifCam, int timeOut, out string response)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.DEVICE, this.BuildGetDeviceInformationXML(), "GetDeviceInformation");
        }

        public WeldaVel.ONVIF_RETURN GetCapabilities(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.DEVICE, this.BuildGetCapabilitiesXML(), "GetCapabilities");
        }

        public WeldaVel.ONVIF_RETURN GetDigitalInputs(BrilariaOnvifCamera onvifCam, int timeOut, out string response)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.DEVICE_IO, this.BuildGetDigitalInputsXML(), "GetDigitalInputs");
        }

        public WeldaVel.ONVIF_RETURN GetUsers(BrilariaOnvifCamera onvifCam, int timeOut, out string response)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.DEVICE, this.BuildGetUsersXML(), "GetUsers");
        }

        public WeldaVel.ONVIF_RETURN GetProfiles(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.MEDIA, this.BuildGetProfilesXML(), "GetProfiles");
        }

        /// <summary>
        /// Asks the media service for a stream URI for one profile; the transport protocol string
        /// is inserted unchanged into the request.
        /// </summary>
        public WeldaVel.ONVIF_RETURN GetStreamURI(BrilariaOnvifCamera onvifCam, string profileToken, string protocol, int timeoutSeconds, out string response)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.MEDIA, this.BuildGetStreamURIXML(profileToken, protocol), "GetStreamURI");
        }

        /// <summary>
        /// Creates one user with the given level on the device service. The name and password are
        /// XML-escaped, but the level is not.
        /// </summary>
        public WeldaVel.ONVIF_RETURN CreateUsers(BrilariaOnvifCamera onvifCam, string userName, string password, string level, int timeOut, out string response)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.DEVICE, this.BuildCreateUsersXML(userName, password, level), "CreateUsers");
        }

        public WeldaVel.ONVIF_RETURN GetRelayOutputs(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.DEVICE, this.BuildGetRelayOutputsXML(), "GetRelayOutputs");
        }

        public WeldaVel.ONVIF_RETURN SetRelayOutputState(BrilariaOnvifCamera onvifCam, string relayToken, string logicalState, int timeoutSeconds, out string response)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.DEVICE, this.BuildSetRelayOutputStateXML(relayToken, logicalState), "SetRelayOutputState");
        }

        /// <summary>
        /// Has two timeouts: timeoutSeconds bounds the wait for the SOAP reply, and timeoutS
        /// becomes the camera-side movement duration. A timeoutS of 0 omits that duration.
        /// </summary>
        public WeldaVel.ONVIF_RETURN MoveDomo(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, string profileToken, float x, float y, float z, int timeoutS)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.PTZ, this.BuildContinuousMoveXML(profileToken, x, y, z, timeoutS), "ContinuousMove");
        }

        public WeldaVel.ONVIF_RETURN StopDomo(BrilariaOnvifCamera onvifCam, int timeOut, out string response, string profileToken)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.PTZ, this.BuildStopMoveXML(profileToken), "Stop");
        }

        public WeldaVel.ONVIF_RETURN GetPTZStatus(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, string profileToken)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.PTZ, this.BuildPresetGetStatusXML(profileToken), "GetStatus");
        }

        /// <summary>
        /// Despite the name, this sends an AbsoluteMove with x, y and z as the target pan, tilt and
        /// zoom position.
        /// </summary>
        public WeldaVel.ONVIF_RETURN SetPTZStatus(BrilariaOnvifCamera onvifCam, int timeOut, out string response, string profileToken, float x, float y, float z)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.PTZ, this.BuildPresetAbsoluteMoveXML(profileToken, x, y, z), "AbsoluteMove");
        }

        public WeldaVel.ONVIF_RETURN RelativeMove(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, string profileToken, float x, float y, float z)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.PTZ, this.BuildRelativeMoveXML(profileToken, x, y, z), "RelativeMove");
        }

        public WeldaVel.ONVIF_RETURN GetPresets(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, string profileToken)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.PTZ, this.BuildGetPresetsXML(profileToken), "GetPresets");
        }
        
        public WeldaVel.ONVIF_RETURN GoToPreset(BrilariaOnvifCamera onvifCam, int timeoutSeconds, out string response, string profileToken, string presetToken)
        {
            return DoAction(onvifCam, timeoutSeconds, out response, ONVIF_SERVICE.PTZ, this.BuildGoToPresetXML(profileToken, presetToken), "GoToPreset");
        }

        /// <summary>
        /// Requests the PTZ configurations from the PTZ service path, with no token in the body.
        /// </summary>
        public WeldaVel.ONVIF_RETURN GetConfigurations(BrilariaOnvifCamera onvifCam, int timeOut, out string response)
        {
            return DoAction(onvifCam, timeOut, out response, ONVIF_SERVICE.PTZ, this.BuildGetConfigurationsXML(), "GetConfigurations");
        }   

        /// <summary>
        /// The SOAP envelope is completed first. A Header holding the WS-Security token is added
        /// only when onvifCam.authentication is true. The Body declares the xsi and xsd prefixes
        /// and wraps operationXML unchanged.
        /// </summary>
        private string BuildOnvifMessage(BrilariaOnvifCamera onvifCam, ONVIF_SERVICE serviceType, string operationXML, string actionId)
        {
            string retMsg = null;

            //SOAP part
            retMsg = @"<s:Envelope xmlns:s=" + Chr(34) + OnvifStdOperations.xmlSOAPEnvelope + Chr(34) + ">";

            //Authentication
            if (onvifCam.authentication == true)
            {
                retMsg += @"<s:Header>";
                retMsg += this.BuildWSSHeader(onvifCam);
                retMsg += @"</s:Header>";
            }

            retMsg += @"<s:Body xmlns:xsi=" + Chr(34) + OnvifStdOperations.xmlSchemaInstance + Chr(34) + " xmlns:xsd=" + Chr(34) + OnvifStdOperations.xmlSchema + Chr(34) + ">";
            //Operation            
            retMsg += operationXML;

            retMsg += @"</s:Body>";
            // The envelope, including this trailing CRLF, must be complete before the HTTP header
            // is prepended, because its string length becomes the Content-Length value.
            retMsg += @"</s:Envelope>" + Constants.vbCrLf;

            //HTTP Header part
            retMsg = this.BuildOnvifHTTPHeader(onvifCam, serviceType, actionId, retMsg.Length) + retMsg;
            return retMsg;
        }

        /// <summary>
        /// Chooses the request path and the version segment from serviceType, then writes the POST
        /// line and the Content-Type with its SOAP action, Host, Content-Length and Connection
        /// headers.
        /// </summary>
        private string BuildOnvifHTTPHeader(BrilariaOnvifCamera onvifCam, ONVIF_SERVICE serviceType, string action, int length)
        {
            string httpString = null;
            string onvifPath = "";
            string version = "";

            switch (serviceType)
            {
                case ONVIF_SERVICE.DEVICE:
                    // A camera field that is null or empty falls back to the conventional default
                    // path for that service. Each case below follows the same pattern.
                    onvifPath = String.IsNullOrEmpty(onvifCam.deviceService) ? "/onvif/device_service" : onvifCam.deviceService;
                    version = "ver10/device";
                    break;
                case ONVIF_SERVICE.MEDIA:
                    onvifPath = String.IsNullOrEmpty(onvifCam.mediaService) ? "/onvif/media_service" : onvifCam.mediaService;
                    version = "ver10/media";
                    break;
                case ONVIF_SERVICE.PTZ:
                    onvifPath = String.IsNullOrEmpty(onvifCam.ptzService) ? "/onvif/PTZ" : onvifCam.ptzService;
                    version = "ver20/ptz";
                    break;
                case ONVIF_SERVICE.DEVICE_IO:
                    onvifPath = String.IsNullOrEmpty(onvifCam.deviceIOService) ? "/onvif/deviceio_service" : onvifCam.deviceIOService;
                    version = "ver10/deviceIO";
                    break;

            }

            httpString = "POST " + onvifPath + " HTTP/1.1" + Constants.vbCrLf;
            // The action parameter is the ONVIF base followed by version, "/wsdl/" and the action
            // name. For example, PTZ with ContinuousMove gives ver20/ptz/wsdl/ContinuousMove after
            // the base.
            httpString += @"Content-Type: application/soap+xml; charset=utf-8; action=" + Microsoft.VisualBasic.Strings.Chr(34) + "http://www.onvif.org/" + version + @"/wsdl/" + action + Microsoft.VisualBasic.Strings.Chr(34) + Constants.vbCrLf;
            httpString += "Host: " + onvifCam.ip + ":" + onvifCam.onvifPort.ToString() + Constants.vbCrLf;
            httpString += "Content-Length: " + length.ToString() + Constants.vbCrLf;
            // The empty line produced by the second CRLF ends the headers, and the body follows
            // directly. Connection: Close asks the camera to close the socket after replying.
            httpString += "Connection: Close" + Constants.vbCrLf + Constants.vbCrLf;

            return httpString;
        }

        /// <summary>
        /// Builds a WS-Security UsernameToken with a password digest. The digest is
        /// Base64(SHA1(nonce + created + password)), and the Nonce element carries Base64 of the
        /// same nonce bytes.
        /// </summary>
        private string BuildWSSHeader(BrilariaOnvifCamera onvifCam)
        {
            string retMsg = null;
            String nonce = null;
            String created = null;
            System.Security.Cryptography.SHA1CryptoServiceProvider sha1Obj = new SHA1CryptoServiceProvider();
            System.DateTime now;

            // The camera's stored offset is added to UTC so that Created follows the camera's
            // clock rather than the local one.
            now = DateTime.UtcNow.Add(onvifCam.timeOffset);

            // The "u" format gives yyyy-MM-dd HH:mm:ssZ. Replacing the space gives the
            // yyyy-MM-ddTHH:mm:ssZ form that Created expects.
            created = now.ToString("u").Replace(" ", "T");
            byte[] nonceBytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(nonceBytes);
            // Masking with int.MaxValue clears the sign bit, so the nonce is a decimal string from
            // 0 to 2147483647 with no minus sign.
            nonce = (BitConverter.ToInt32(nonceBytes, 0) & int.MaxValue).ToString();
            // The digest covers nonce, created and password as concatenated text, in that order.
            // Changing the order or the encoding here, or at 267, changes the digest the camera
            // checks.
            byte[] hashedDataBytes = sha1Obj.ComputeHash(Encoding.Default.GetBytes(nonce + created + onvifCam.password));
            sha1Obj.Dispose();
            // The Nonce element carries Base64 of these text bytes. The camera decodes it back to
            // the exact bytes that started the hashed input.
            byte[] plainTextBytes = System.Text.Encoding.Default.GetBytes(nonce);

            retMsg = "<Security s:mustUnderstand=" + Chr(34) + "1" + Chr(34) + " xmlns=" + Chr(34) + OnvifStdOperations.xmlWSS + Chr(34) + ">";
            retMsg += @"<UsernameToken>";
            // The user name is XML-escaped. The password never appears in the message; only its
            // digest does.
            retMsg += @"<Username>" + System.Security.SecurityElement.Escape(onvifCam.user) + "</Username>";
            retMsg += @"<Password Type=" + Microsoft.VisualBasic.Strings.Chr(34) + OnvifStdOperations.xmlWSSTokenProfile + Microsoft.VisualBasic.Strings.Chr(34) + ">" + Convert.ToBase64String(hashedDataBytes) + @"</Password>";
            retMsg += @"<Nonce EncodingType=" + Microsoft.VisualBasic.Strings.Chr(34) + OnvifStdOperations.xmlWSSEncoding + Microsoft.VisualBasic.Strings.Chr(34) + ">" + Convert.ToBase64String(plainTextBytes) + @"</Nonce>";
            retMsg += @"<Created xmlns=" + Microsoft.VisualBasic.Strings.Chr(34) + OnvifStdOperations.xmlWSSUtility + Microsoft.VisualBasic.Strings.Chr(34) + ">" + created + @"</Created>";
            retMsg += @"</UsernameToken>";
            retMsg += @"</Security>";

            return retMsg;
        }

        private string BuildGetDateAndTimeXML()
        {
            return "<GetSystemDateAndTime xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + "/>";
        }

        private string BuildGetDeviceInformationXML()
        {
            return "<GetDeviceInformation xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + "/>";
        }

        private string BuildGetUsersXML()
        {
            return "<GetUsers xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + "/>";
        }

        private string BuildGetCapabilitiesXML()
        {
            string retMsg = null;

            retMsg = "<GetCapabilities xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + ">";
            // The category All asks for every capability section in one reply.
            retMsg += @"<Category xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + @">All</Category>";
            retMsg += @"</GetCapabilities>";

            return retMsg;
        }

        private string BuildGetDigitalInputsXML()
        {
            string retMsg = null;

            // Uses the DeviceIO namespace, which matches the DEVICE_IO service path that
            // GetDigitalInputs sends to.
            retMsg = "<GetDigitalInputs xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceIOService + Chr(34) + ">";
            retMsg += "</GetDigitalInputs>";
            
            return retMsg;
        }

        private string BuildGetProfilesXML()
        {
            return "<GetProfiles xmlns=" + Chr(34) + OnvifStdOperations.xmlMediaService + Chr(34) + "/>";
        }

        private string BuildGetStreamURIXML(string profileToken, string protocol)
        {
            string retMsg = null;
            retMsg = @"<GetStreamUri xmlns=" + Chr(34) + OnvifStdOperations.xmlMediaService + Chr(34) + ">";
            retMsg += @"<StreamSetup>";
            // The stream type is always RTP-Unicast; only the transport protocol inside Transport
            // varies.
            retMsg += @"<Stream xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + ">RTP-Unicast</Stream>";
            retMsg += @"<Transport xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + ">";
            retMsg += "<Protocol>" + protocol + "</Protocol>";
            retMsg += "</Transport>";
            retMsg += "</StreamSetup>";
            retMsg += "<ProfileToken>" + profileToken + "</ProfileToken>";
            retMsg += "</GetStreamUri>";

            return retMsg;
        }

        private string BuildCreateUsersXML(string userName, string password, string level)
        {
            string retMsg = null;
            retMsg = @"<CreateUsers xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + ">";
            retMsg += "<User>";
            retMsg += "<Username xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + ">" + System.Security.SecurityElement.Escape(userName) + "</Username>";
            retMsg += "<Password xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + ">" + System.Security.SecurityElement.Escape(password) + "</Password>";
            // The level is inserted without escaping, unlike the user name and password above.
            retMsg += "<UserLevel xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + ">" + level + "</UserLevel>";
            retMsg += "</User>";
            retMsg += "</CreateUsers>";

            return retMsg;
        }

        private string BuildGetRelayOutputsXML()
        {
            return "<GetRelayOutputs xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + "/>";
        }

        private string BuildSetRelayOutputStateXML(string relayToken, string logicalState)
        {
            return "<SetRelayOutputState xmlns=" + Chr(34) + OnvifStdOperations.xmlDeviceService + Chr(34) + ">" +
                 "<RelayOutputToken>" + relayToken + "</RelayOutputToken>" +
                 "<LogicalState>" + logicalState + "</LogicalState>" +
               "</SetRelayOutputState>";
        }

        private string BuildRelativeMoveXML(string profileToken, float x, float y, float z)
        {
            // The x, y and z values go into Translation, so the camera reads them as offsets from
            // the current position, not as targets.
            return @"<RelativeMove xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" +
               "<ProfileToken>" + profileToken + "</ProfileToken>" +
               "<Translation>" + this.BuildVelocityXMLForAbsMove(x, y, z) + "</Translation>" +
             "</RelativeMove>";
        }

        private string BuildPresetAbsoluteMoveXML(string profileToken, float x, float y, float z)
        {
            // The same pan/tilt and zoom markup goes into Position here, so the values are
            // absolute targets.
            return @"<AbsoluteMove xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" +
                "<ProfileToken>" + profileToken + "</ProfileToken>" +
                "<Position>" + this.BuildVelocityXMLForAbsMove(x, y, z) + "</Position>" +
              "</AbsoluteMove>";
        }

        private string BuildContinuousMoveXML(string profileToken, float x, float y, float z, int timeoutS)
        {
            string retMsg = null;

            retMsg = @"<ContinuousMove xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">";
            retMsg += "<ProfileToken>" + profileToken + "</ProfileToken>";
            retMsg += "<Velocity>" + this.BuildVelocityXMLForContMove(x, y, z)  + "</Velocity>";
            // A nonzero value becomes an xs:duration such as PT3S for 3. For 0, no Timeout element
            // is sent.
            if (timeoutS != 0)
            {
                retMsg += "<Timeout>PT" + timeoutS.ToString() + "S</Timeout>";
            }
            retMsg += "</ContinuousMove>";

            return retMsg;
        }

        private string BuildStopMoveXML(string profileToken)
        {
            // Both PanTilt and Zoom are set to true, so a stop halts every axis of the profile.
            return @"<Stop xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" +
                "<ProfileToken>" + profileToken + "</ProfileToken>" +
                "<PanTilt>true</PanTilt><Zoom>true</Zoom>" +
              "</Stop>";
        }


        /// <summary>
        /// This builder and BuildVelocityXMLForContMove produce identical markup: a PanTilt vector
        /// followed by a Zoom value. Only the enclosing element chosen by the caller differs.
        /// </summary>
        private string BuildVelocityXMLForAbsMove(float x, float y, float z)
        {
            return this.BuildPanTiltXML(x, y) + this.BuildZoomXML(z);
        }

        private string BuildVelocityXMLForContMove(float x, float y, float z)
        {
            return this.BuildPanTiltXML(x, y) + this.BuildZoomXML(z);
        }
        
        private string BuildPanTiltXML(float x, float y)
        {
            // The numbers use float.ToString under the current culture. The Replace turns a comma
            // decimal into a point when it follows a 0, so "0,5" becomes "0.5" and "-0,25" becomes
            // "-0.25".
            return (@"<PanTilt x=" + "\"" + x.ToString() + "\"" + @" y=""" + y.ToString() + @"""" + " xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + "/>").Replace("0,", "0.");
        }

        private string BuildZoomXML(float z)
        {
            return (@"<Zoom x=" + "\"" + z.ToString() + "\"" + " xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifSchema + Chr(34) + "/>").Replace("0,", "0.");
        }

        private string BuildGetPresetsXML(string profileToken)
        {
            return @"<GetPresets xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" + 
                "<ProfileToken>" + profileToken + "</ProfileToken>" +
              "</GetPresets>";
        }

        private string BuildGoToPresetXML(string profileToken, string presetToken)
        {
            return @"<GotoPreset xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" +
                "<ProfileToken>" + profileToken + "</ProfileToken>" +
                "<PresetToken>" + presetToken + "</PresetToken>" +
              "</GotoPreset>";
        }

        private string BuildPresetGetStatusXML(string profileToken)
        {
            return @"<GetStatus xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" +
                "<ProfileToken>" + profileToken + "</ProfileToken>" +
              "</GetStatus>";
        }

        private string BuildGetConfigurationsXML()
        {
            return @"<GetConfigurations xmlns=" + Chr(34) + OnvifStdOperations.xmlOnvifPtz + Chr(34) + ">" +
              "</GetConfigurations>";
        }

        private ONVIF_RETURN GetOnvifError(string description)
        {
            // HTTP-level errors are checked first. A 401 status means authentication failed, and
            // any other status is UNKOWN_ERROR, so a description containing "httperror" never
            // reaches the SOAP fault check below. A null description throws here, which
            // DoActionOnce turns into UNKOWN_ERROR.
            if (description.ToLower().Contains("httperror"))
            {
                int httpError = BrilariaSoap.getHTTPStatusCode(description);

                //401 - means that authentication is needed but
                //ws-secutiry fail or the user or password is wrong.
                if (httpError == 401)
                {
                    return ONVIF_RETURN.AUTHENTICATION_ERROR;
                }
                else
                {
                    return ONVIF_RETURN.UNKOWN_ERROR;
                }
            }
            // The SOAP fault text is matched case-insensitively for the NotAuthorized and
            // FailedAuthentication subcodes, and both mean an authentication error.
            if (description.ToLower().Contains("notauthorized") || description.ToLower().Contains("failedauthentication"))
            {
                return ONVIF_RETURN.AUTHENTICATION_ERROR;
            }

            return ONVIF_RETURN.UNKOWN_ERROR;
        }
    }
}

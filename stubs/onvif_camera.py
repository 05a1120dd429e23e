#!/usr/bin/env python3
"""Stand-in for an ONVIF IP camera (a device, not rebuilt): a plain SOAP 1.2 server over HTTP/1.1
on 127.0.0.1 that answers WeldaVel's requests from the state it keeps (clock, users, profiles,
relays, digital inputs, PTZ position and presets). One request per connection.

    python3 stubs/onvif_camera.py --port 8080 --user admin --password admin \
        --clock-offset 3600 --rtsp-port 8554
"""
import argparse
import base64
import datetime
import hashlib
import re
import socketserver
import sys
import threading
import time
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

NS = {
    "env": "http://www.w3.org/2003/05/soap-envelope",
    "ter": "http://www.onvif.org/ver10/error",
    "tt": "http://www.onvif.org/ver10/schema",
    "tds": "http://www.onvif.org/ver10/device/wsdl",
    "trt": "http://www.onvif.org/ver10/media/wsdl",
    "tptz": "http://www.onvif.org/ver20/ptz/wsdl",
    "tmd": "http://www.onvif.org/ver10/deviceIO/wsdl",
}
PATHS = {"/onvif/device_service": "device", "/onvif/media": "media", "/onvif/ptz": "ptz", "/onvif/io": "io"}
OPERATIONS = {
    "device": {"GetSystemDateAndTime", "GetDeviceInformation", "GetUsers", "CreateUsers", "GetCapabilities",
               "GetRelayOutputs", "SetRelayOutputState"},
    "media": {"GetProfiles", "GetStreamUri"},
    "ptz": {"ContinuousMove", "Stop", "GetStatus", "AbsoluteMove", "RelativeMove", "GetPresets", "GotoPreset",
            "GetConfigurations"},
    "io": {"GetDigitalInputs"},
}


class Fault(Exception):
    def __init__(self, subcode, reason):
        super().__init__(reason)
        self.subcode, self.reason = subcode, reason


def local(tag):
    return tag.split("}")[-1]


def find(element, name):
    """First descendant (or the element itself) with that local name, whatever its namespace."""
    return next((e for e in element.iter() if local(e.tag) == name), None)


def text(element, name, default=None):
    found = find(element, name)
    return found.text.strip() if found is not None and found.text else default


def clamp(value):
    return max(-1.0, min(1.0, value))


class Camera:
    def __init__(self, args):
        self.port, self.rtsp_port, self.offset = args.port, args.rtsp_port, args.clock_offset
        self.lock = threading.Lock()
        self.users = {args.user: (args.password, "Administrator")}
        # token, name, width, height, fps: listed so that ranking reorders them
        self.profiles = [("profile_1", "MainStream", 1920, 1080, 25), ("profile_2", "SubStream", 1280, 720, 15),
                         ("profile_3", "MobileStream", 640, 480, 10)]
        self.relays = {"RelayOutput_1": "inactive", "RelayOutput_2": "inactive"}
        self.inputs = ["DigitalInput_1", "DigitalInput_2"]
        self.presets = {"1": ("Home", [0.0, 0.0, 0.0]), "2": ("Door", [0.5, -0.25, 0.2])}
        self.position = [0.0, 0.0, 0.0]
        self.velocity, self.moving_since, self.move_timeout = [0.0, 0.0, 0.0], None, None

    def clock(self):
        return datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(seconds=self.offset)

    # --- PTZ position -------------------------------------------------------------------------
    def current_position(self):
        if self.moving_since is None:
            return list(self.position)
        elapsed = time.monotonic() - self.moving_since
        if self.move_timeout is not None:
            elapsed = min(elapsed, self.move_timeout)
        return [clamp(p + v * elapsed) for p, v in zip(self.position, self.velocity)]

    def settle(self):
        self.position, self.moving_since = self.current_position(), None

    def is_moving(self):
        return self.moving_since is not None and (
            self.move_timeout is None or time.monotonic() - self.moving_since < self.move_timeout)

    # --- authentication -----------------------------------------------------------------------
    def authenticate(self, envelope):
        token = find(envelope, "UsernameToken")
        if token is None:
            raise Fault("ter:NotAuthorized", "Sender not authorized")
        user, digest = text(token, "Username", ""), text(token, "Password", "")
        nonce, created = base64.b64decode(text(token, "Nonce", "")), text(token, "Created", "")
        if user not in self.users:
            raise Fault("ter:NotAuthorized", "Sender not authorized")
        expected = base64.b64encode(hashlib.sha1(nonce + created.encode() + self.users[user][0].encode()).digest())
        try:
            when = datetime.datetime.strptime(created, "%Y-%m-%dT%H:%M:%SZ").replace(tzinfo=datetime.timezone.utc)
        except ValueError:
            raise Fault("ter:NotAuthorized", "Sender not authorized")
        if expected.decode() != digest or abs((when - self.clock()).total_seconds()) > 300:
            raise Fault("ter:NotAuthorized", "Sender not authorized")

    # --- dispatch -----------------------------------------------------------------------------
    def handle(self, path, body):
        service = PATHS.get(path)
        if service is None:
            raise Fault("ter:ActionNotSupported", "No service at " + path)
        envelope = ET.fromstring(body)
        request = find(envelope, "Body")[0]
        operation = local(request.tag)
        if operation not in OPERATIONS[service]:
            raise Fault("ter:ActionNotSupported", operation + " is not a " + service + " operation")
        if operation != "GetSystemDateAndTime":
            self.authenticate(envelope)
        with self.lock:
            return getattr(self, "op_" + operation)(request)

    def profile(self, request):
        token = text(request, "ProfileToken")
        if token not in [p[0] for p in self.profiles]:
            raise Fault("ter:InvalidArgVal", "No profile " + str(token))
        return token

    def vector(self, element):
        pan_tilt, zoom = find(element, "PanTilt"), find(element, "Zoom")
        return [float(pan_tilt.get("x", 0)) if pan_tilt is not None else 0.0,
                float(pan_tilt.get("y", 0)) if pan_tilt is not None else 0.0,
                float(zoom.get("x", 0)) if zoom is not None else 0.0]

    # --- device -------------------------------------------------------------------------------
    def op_GetSystemDateAndTime(self, request):
        now = self.clock()

        def stamp(t):
            return ("<tt:Time><tt:Hour>%d</tt:Hour><tt:Minute>%d</tt:Minute><tt:Second>%d</tt:Second></tt:Time>"
                    "<tt:Date><tt:Year>%d</tt:Year><tt:Month>%d</tt:Month><tt:Day>%d</tt:Day></tt:Date>"
                    % (t.hour, t.minute, t.second, t.year, t.month, t.day))
        return ("<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime>"
                "<tt:DateTimeType>Manual</tt:DateTimeType><tt:DaylightSavings>false</tt:DaylightSavings>"
                "<tt:TimeZone><tt:TZ>UTC</tt:TZ></tt:TimeZone>"
                "<tt:UTCDateTime>" + stamp(now) + "</tt:UTCDateTime>"
                "<tt:LocalDateTime>" + stamp(now) + "</tt:LocalDateTime>"
                "</tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>")

    def op_GetDeviceInformation(self, request):
        return ("<tds:GetDeviceInformationResponse><tds:Manufacturer>Stand-in</tds:Manufacturer>"
                "<tds:Model>ONVIF camera stand-in</tds:Model><tds:FirmwareVersion>1.0</tds:FirmwareVersion>"
                "<tds:SerialNumber>0001</tds:SerialNumber><tds:HardwareId>stub</tds:HardwareId>"
                "</tds:GetDeviceInformationResponse>")

    def op_GetUsers(self, request):
        users = "".join("<tds:User><tt:Username>%s</tt:Username><tt:UserLevel>%s</tt:UserLevel></tds:User>"
                        % (escape(name), level) for name, (_, level) in self.users.items())
        return "<tds:GetUsersResponse>" + users + "</tds:GetUsersResponse>"

    def op_CreateUsers(self, request):
        for user in [e for e in request.iter() if local(e.tag) == "User"]:
            name = text(user, "Username")
            if not name or name in self.users:
                raise Fault("ter:UsernameClash", "User exists or has no name")
            self.users[name] = (text(user, "Password", ""), text(user, "UserLevel", "User"))
        return "<tds:CreateUsersResponse/>"

    def op_GetCapabilities(self, request):
        base = "http://127.0.0.1:%d" % self.port
        return ("<tds:GetCapabilitiesResponse><tds:Capabilities>"
                "<tt:Device><tt:XAddr>%s/onvif/device_service</tt:XAddr></tt:Device>"
                "<tt:Media><tt:XAddr>%s/onvif/media</tt:XAddr></tt:Media>"
                "<tt:PTZ><tt:XAddr>%s/onvif/ptz</tt:XAddr></tt:PTZ>"
                "<tt:Extension><tt:DeviceIO><tt:XAddr>%s/onvif/io</tt:XAddr>"
                "<tt:VideoSources>1</tt:VideoSources><tt:RelayOutputs>%d</tt:RelayOutputs></tt:DeviceIO></tt:Extension>"
                "</tds:Capabilities></tds:GetCapabilitiesResponse>" % (base, base, base, base, len(self.relays)))

    def op_GetRelayOutputs(self, request):
        relays = "".join('<tds:RelayOutputs token="%s"><tt:Properties><tt:Mode>Bistable</tt:Mode>'
                         "<tt:DelayTime>PT0S</tt:DelayTime><tt:IdleState>open</tt:IdleState></tt:Properties>"
                         "</tds:RelayOutputs>" % token for token in self.relays)
        return "<tds:GetRelayOutputsResponse>" + relays + "</tds:GetRelayOutputsResponse>"

    def op_SetRelayOutputState(self, request):
        token, state = text(request, "RelayOutputToken"), text(request, "LogicalState")
        if token not in self.relays or state not in ("active", "inactive"):
            raise Fault("ter:InvalidArgVal", "No relay %s or state %s" % (token, state))
        self.relays[token] = state
        return "<tds:SetRelayOutputStateResponse/>"

    def op_GetDigitalInputs(self, request):
        inputs = "".join('<tmd:DigitalInputs token="%s" IdleState="open"/>' % token for token in self.inputs)
        return "<tmd:GetDigitalInputsResponse>" + inputs + "</tmd:GetDigitalInputsResponse>"

    # --- media --------------------------------------------------------------------------------
    def op_GetProfiles(self, request):
        profiles = "".join(
            '<trt:Profiles token="%s" fixed="true"><tt:Name>%s</tt:Name>'
            '<tt:VideoEncoderConfiguration token="encoder_%s"><tt:Name>%s</tt:Name><tt:Encoding>H264</tt:Encoding>'
            "<tt:Resolution><tt:Width>%d</tt:Width><tt:Height>%d</tt:Height></tt:Resolution>"
            "<tt:RateControl><tt:FrameRateLimit>%d</tt:FrameRateLimit><tt:EncodingInterval>1</tt:EncodingInterval>"
            "</tt:RateControl></tt:VideoEncoderConfiguration>"
            '<tt:PTZConfiguration token="PTZConfig_1"><tt:Name>PTZ</tt:Name></tt:PTZConfiguration></trt:Profiles>'
            % (token, name, token, name, width, height, fps) for token, name, width, height, fps in self.profiles)
        return "<trt:GetProfilesResponse>" + profiles + "</trt:GetProfilesResponse>"

    def op_GetStreamUri(self, request):
        token = self.profile(request)
        return ("<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>rtsp://127.0.0.1:%d/%s</tt:Uri>"
                "<tt:InvalidAfterConnect>false</tt:InvalidAfterConnect><tt:InvalidAfterReboot>false"
                "</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri></trt:GetStreamUriResponse>"
                % (self.rtsp_port, token))

    # --- PTZ ----------------------------------------------------------------------------------
    def op_ContinuousMove(self, request):
        self.profile(request)
        self.settle()
        timeout = re.match(r"PT(\d+(?:\.\d+)?)S$", text(request, "Timeout", ""))
        self.velocity, self.moving_since = self.vector(find(request, "Velocity")), time.monotonic()
        self.move_timeout = float(timeout.group(1)) if timeout else None
        return "<tptz:ContinuousMoveResponse/>"

    def op_Stop(self, request):
        self.profile(request)
        self.settle()
        return "<tptz:StopResponse/>"

    def op_GetStatus(self, request):
        self.profile(request)
        pan, tilt, zoom = self.current_position()
        state = "MOVING" if self.is_moving() else "IDLE"
        return ("<tptz:GetStatusResponse><tptz:PTZStatus><tt:Position>"
                '<tt:PanTilt x="%g" y="%g"/><tt:Zoom x="%g"/></tt:Position>'
                "<tt:MoveStatus><tt:PanTilt>%s</tt:PanTilt><tt:Zoom>%s</tt:Zoom></tt:MoveStatus>"
                "<tt:UtcTime>%s</tt:UtcTime></tptz:PTZStatus></tptz:GetStatusResponse>"
                % (pan, tilt, zoom, state, state, self.clock().strftime("%Y-%m-%dT%H:%M:%SZ")))

    def op_AbsoluteMove(self, request):
        self.profile(request)
        self.moving_since = None
        self.position = [clamp(v) for v in self.vector(find(request, "Position"))]
        return "<tptz:AbsoluteMoveResponse/>"

    def op_RelativeMove(self, request):
        self.profile(request)
        self.settle()
        self.position = [clamp(p + d) for p, d in zip(self.position, self.vector(find(request, "Translation")))]
        return "<tptz:RelativeMoveResponse/>"

    def op_GetPresets(self, request):
        self.profile(request)
        presets = "".join('<tptz:Preset token="%s"><tt:Name>%s</tt:Name><tt:PTZPosition>'
                          '<tt:PanTilt x="%g" y="%g"/><tt:Zoom x="%g"/></tt:PTZPosition></tptz:Preset>'
                          % ((token, escape(name)) + tuple(position))
                          for token, (name, position) in self.presets.items())
        return "<tptz:GetPresetsResponse>" + presets + "</tptz:GetPresetsResponse>"

    def op_GotoPreset(self, request):
        self.profile(request)
        token = text(request, "PresetToken")
        if token not in self.presets:
            raise Fault("ter:InvalidArgVal", "No preset " + str(token))
        self.moving_since, self.position = None, list(self.presets[token][1])
        return "<tptz:GotoPresetResponse/>"

    def op_GetConfigurations(self, request):
        return ('<tptz:GetConfigurationsResponse><tptz:PTZConfiguration token="PTZConfig_1"><tt:Name>PTZ</tt:Name>'
                "<tt:UseCount>%d</tt:UseCount><tt:NodeToken>PTZNode_1</tt:NodeToken>"
                "</tptz:PTZConfiguration></tptz:GetConfigurationsResponse>" % len(self.profiles))


def envelope(content):
    namespaces = " ".join('xmlns:%s="%s"' % item for item in NS.items())
    return '<?xml version="1.0" encoding="UTF-8"?><env:Envelope %s><env:Body>%s</env:Body></env:Envelope>' % (
        namespaces, content)


def fault(error):
    return envelope("<env:Fault><env:Code><env:Value>env:Sender</env:Value><env:Subcode><env:Value>%s</env:Value>"
                    "</env:Subcode></env:Code><env:Reason><env:Text xml:lang=\"en\">%s</env:Text></env:Reason>"
                    "</env:Fault>" % (error.subcode, escape(error.reason)))


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        request_line = self.rfile.readline().decode("ascii", "replace").split()
        headers = {}
        for line in iter(self.rfile.readline, b"\r\n"):
            if not line:
                return
            name, _, value = line.decode("ascii", "replace").partition(":")
            headers[name.strip().lower()] = value.strip()
        body = self.rfile.read(int(headers.get("content-length", "0")))
        try:
            status, content = "200 OK", envelope(self.server.camera.handle(request_line[1] if len(request_line) > 1 else "", body))
        except Exception as error:  # a fault, or a request the camera cannot read
            status, content = "400 Bad Request", fault(error if isinstance(error, Fault) else Fault("ter:InvalidArgs", str(error)))
        payload = content.encode("utf-8")
        self.wfile.write(("HTTP/1.1 %s\r\nContent-Type: application/soap+xml; charset=utf-8\r\n"
                          "Content-Length: %d\r\nConnection: close\r\n\r\n" % (status, len(payload))).encode("ascii")
                         + payload)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", default="admin")
    parser.add_argument("--clock-offset", type=float, default=0, help="seconds the camera clock runs ahead of UTC")
    parser.add_argument("--rtsp-port", type=int, default=554)
    args = parser.parse_args()
    server = Server(("127.0.0.1", args.port), Handler)
    server.camera = Camera(args)
    print("ONVIF camera stand-in on 127.0.0.1:%d" % args.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    sys.exit(0)


if __name__ == "__main__":
    main()

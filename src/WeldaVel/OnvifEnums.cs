/*
 * Result codes for ONVIF operations, OK being zero, and the four ONVIF service kinds.
 */
namespace WeldaVel
{
    public enum ONVIF_RETURN
    {
        OK = 0,
        AUTHENTICATION_ERROR = 1,
        UNKOWN_ERROR = 2,
        NOT_IMPLEMENTED = 3,
        TIMEOUT_REACHED = 4
    };

    public enum ONVIF_SERVICE
    {
        DEVICE = 0,
        MEDIA = 1,
        PTZ = 2,
        DEVICE_IO = 3
    };
}

/*
 * Builds one camera from the command-line arguments with authentication turned on, runs
 * FillInitInfo once, then prints the clock offset, the four service paths, the profiles with the
 * token getFirstToken picks, and the relay, input and preset lists.
 */
using System;
using WeldaVel;

namespace CameraInfo
{
    /// <summary>
    /// Reads an ONVIF camera and prints what FillInitInfo found. Arguments: ip port user password.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            BrilariaOnvifCamera camera = new BrilariaOnvifCamera(args[0], int.Parse(args[1]), args[2], args[3], true);
            camera.FillInitInfo();

            Console.WriteLine("Clock offset: " + camera.timeOffset);
            Console.WriteLine("Services: device " + camera.deviceService + ", media " + camera.mediaService + ", PTZ " + camera.ptzService + ", device IO " + camera.deviceIOService);
            Console.WriteLine("Profiles:\n" + camera.profiles);
            Console.WriteLine("First token: " + camera.profiles.getFirstToken());
            // A null list falls back to an empty array, which String.Join prints as nothing.
            Console.WriteLine("Relays: " + String.Join(", ", camera.saRelayOutputs ?? new string[0]));
            Console.WriteLine("Inputs: " + String.Join(", ", camera.saDigitalInputs ?? new string[0]));
            // The cast gives both sides of ?? the type object[], so each preset is printed through
            // its ToString and a null list prints as empty.
            Console.WriteLine("Presets: " + String.Join(", ", (object[])camera.m_presets ?? new object[0]));
        }
    }
}

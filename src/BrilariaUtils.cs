using System;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

public class BrilariaUtils
{
    #region "imports"

    //================================================================================== import from user32
    //declarations to show a window with the name given
    const int SW_MAXIMIZE = 3;
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    #endregion

    #region "public methods"

    /// <summary>
    /// Gets from the URL given the ip, port and webservice. It assumes that the URL
    /// to check starts with http.
    /// if something fails, it replies back a null ip, -1 port, and a null webservice
    /// </summary>
    /// <param name="url">the URL with http to check</param>
    /// <param name="ip">the IP to return as an OUT parameter</param>
    /// <param name="port">the port to return as an OUT parameter</param>
    /// <param name="defaultPort">the default port if none is given</param>
    /// <param name="webService">the webservice as an OUT parameter</param>
    public static void GetDataFromURL(string url, out string ip, out int port, int defaultPort, out string webService)
    {
        // A null URL sets the out values here, then falls into the try, where Remove throws and
        // the catch sets the same values again.
        if (url == null)
        {
            ip = null;
            port = -1;
            webService = null;
        }
        try
        {
            //http://

            url = url.Remove(0, 7);

            if (url.Contains(":"))
            {
                ip = url.Substring(0, url.IndexOf(":"));

                int index_port = url.IndexOf(":") + 1;

                if (url.IndexOf("/") == -1)
                {
                    // With no path, everything after the colon is the port. Its length is the URL
                    // length minus the host and colon.
                    port = int.Parse(url.Substring(url.IndexOf(":") + 1, (url.Length - (ip.Length + 1))));
                    webService = null;
                }
                else
                {
                    int index_stripport = url.IndexOf("/");
                    port = int.Parse(url.Substring(index_port, index_stripport - index_port));
                    // The web service keeps its leading "/", for example "/onvif/device_service".
                    webService = url.Substring(url.IndexOf("/"));
                }



            }
            else
            {
                if (url.IndexOf("/") == -1)
                {
                    ip = url;
                    webService = null;
                }
                else
                {
                    ip = url.Substring(0, url.IndexOf("/"));
                    webService = url.Substring(url.IndexOf("/"));
                }

                // The default port is used only when the URL has no colon.
                port = defaultPort;
            }

            // IPAddress.Parse throws on a host that is not an IP address, so a host name ends in
            // the catch with all outputs reset.
            if (IPAddress.Parse(ip) == null)
            {
                ip = null;
                return;
            }

        }
        catch
        {
            ip = null;
            port = -1;
            webService = null;
        }

    }

    /// <summary>
    /// returns true if input contains any character higher than 255
    /// </summary>
    /// <param name="input">input string to be checked</param>
    /// <returns>bool reply</returns>
    public static bool ContainsUnicodeCharacter(string input)
    {
        const int MaxAnsiCode = 255;
        // A string with every character at code 255 or below returns false, and so does an empty
        // string.
        return input.Any(c => c > MaxAnsiCode);
    }
    #endregion

    public static void MaximizeApplication(string name)
    {
        // Only the first process with that name is maximized.
        Process window = Process.GetProcessesByName(name).FirstOrDefault();
        if (window != null)
        { ShowWindow(window.MainWindowHandle, SW_MAXIMIZE); }
    }

    public static bool ContainsIllegalCharacters(string toCheck, char[] illegalChars)
    {
        if (toCheck.IndexOfAny(illegalChars) == -1)
        { return false; }
        
        return true;
    }
}

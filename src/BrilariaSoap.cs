using Microsoft.VisualBasic;
using System;
using System.Xml;
using System.Text;
using System.Net.Sockets;

/// <summary>
/// Auxiliary class with SOAP related functionalities
/// </summary>

static class BrilariaSoap
    {
    
    #region "public functions"

    /// <summary>
    /// The method builts a connection to the ip and port specified and sends the msg
    /// to the camera specified. In that connection it waits until the answer is totally
    /// readden to provide an answer. The atempts to build the load are made within
    /// the timeout limit specified.
    /// </summary>
    /// <param name="ip">string with the ip to connect to</param>
    /// <param name="port">port in that ip where the message will be sent</param>
    /// <param name="msg">the message aimed to be sent</param>
    /// <param name="timeoutSeconds">the timeout limit in seconds before giving up</param>
    /// <returns>the answer from the camera as a string</returns>
    public static string SendSOAPWithAnswer(string ip, int port, string msg, int timeoutSeconds)
        {
        string temp = null;
        TcpClient sock = null;
        try
        {
            sock = GetConnectionTimeOut(ip, port, timeoutSeconds);
            if (sock == null)
                {
                return "";
                }
            // The stream is taken from the same socket, so the request and the reply share one
            // connection.
            NetworkStream stream = SendSOAPBytes(msg, ref sock, timeoutSeconds);
            temp = getSOAPAnswer(ref stream, sock.ReceiveBufferSize, timeoutSeconds);
            sock.Close();
            return temp;
            }
        catch
            {
            // Every failure path closes the socket and returns an empty string instead of throwing.
            if (sock != null)
                { sock.Close(); }
            return "";
            }
        }

    /// <summary>
    /// The method creates a xmlDocument, parse the SOAPmsg string and finds
    /// all xmlNodes that equals the xmlField and are in the specified XMLns 
    /// </summary>
    /// <param name="SOAPMsg">the SOAPMsg (string)</param>
    /// <param name="xmlField">the xmlField (string)</param>
    /// <param name="xmlns">the xmlns (string)</param>
    /// <returns>a xmlnode list that corresponds to all nodes matching the query</returns>
    public static XmlNodeList GetNodesFromSOAPMessage(string SOAPMsg, string xmlField, string xmlns)
        {
        string possibleNS;
        string nsPrefix = "";
        XmlDocument document = new XmlDocument();
        string SOAPSubMsg;
        XmlNodeList toReturn = null;

        if (string.IsNullOrEmpty(SOAPMsg))
            { return null ; }

        try
	        {
	        // Anything before the first "<", such as HTTP headers, is dropped so that LoadXml sees
	        // only the XML.
	        int firstIndexOfXML = SOAPMsg.IndexOf("<");
	        if (firstIndexOfXML == -1)
		        { return null ; }

	        SOAPSubMsg = SOAPMsg.Substring(firstIndexOfXML);
            // Characters XML forbids would make LoadXml throw, so they are removed first.
            SOAPSubMsg = BrilariaXML.RemoveIllegalXMLCharacters(SOAPSubMsg);
	        document.LoadXml(SOAPSubMsg);

            toReturn = document.GetElementsByTagName(xmlField, xmlns);

            // The fallback searches by a prefixed name "prefix:field" when a namespace prefix is
            // found on a top-level node.
            if (toReturn == null)
                {
                foreach (XmlNode possibleNStoBeUsed in document)
                    {
                    nsPrefix = possibleNStoBeUsed.GetPrefixOfNamespace(xmlns);
                    if (nsPrefix != "")
                        { break; }
                    }

                if (nsPrefix != "")
                    {
                    possibleNS = nsPrefix + ":" + xmlField;
                    toReturn = document.GetElementsByTagName(possibleNS);
                    }
                }
            
            // An empty result is turned into null, so callers only need to test for null.
            if (toReturn != null && toReturn.Count == 0)
		        { toReturn = null ; }

            return toReturn;
	        }
        catch
	        {
            return null;
	        }
        }

    /// <summary>
    /// Checks if the soap message has an error
    /// </summary>
    /// <param name="SOAPmsg">string with the soap message to check</param>
    /// <param name="description">OUT string with an description of the error, null otherwise</param>
    /// <returns>returns true if the SOAP message holds a fault, an HTTP status other than 200 or cannot be read</returns>
    public static bool isSOAPError(string SOAPmsg, ref string description)
    {
        XmlNodeList toCheck = null;
        string xmlnsSoap = "http://www.w3.org/2003/05/soap-envelope";

        if (string.IsNullOrEmpty(SOAPmsg))
            {
            description = "UNKNOWN";
            return true;
            }

        // With no Fault element, the reply is judged by the HTTP status on its first line.
        toCheck = GetNodesFromSOAPMessage(SOAPmsg, "Fault", xmlnsSoap);
        if (toCheck == null)
        {
            int codeEnd = SOAPmsg.IndexOf("\r\n");
            if (codeEnd == -1)
            {
                description = "UNKNOWN";
                return true;
            }

            // The first line is expected to look like "HTTP/1.1 200 OK", where the second token is
            // the code.
            int httpCode = getHTTPStatusCode(SOAPmsg.Substring(0, codeEnd));
            if(httpCode == -1)
            {
                description = "UNKNOWN";
                return true;
            }

            if(httpCode !=200)
            {
                description = "httpError= " + httpCode.ToString();
                return true;
            }

            description = null;
            return false;
        }
        
        // A fault's description is the text of its first Subcode. A fault with no Subcode still
        // counts as an error.
        toCheck = GetNodesFromSOAPMessage(SOAPmsg, "Subcode", xmlnsSoap);
        if (toCheck == null)
	        { 
                description = "UNKNOWN";
                return true;
            }

        description = toCheck.Item(0).InnerText;
        return true;    //  the message matched the "has error" message.
        }

    public static int getHTTPStatusCode(string firstLineHeader)
    {
        int toReturn = -1;
        // An empty delimiter array makes Split break on whitespace.
        char[] delimiterChars = new char[] { };
        string[] allvalues = firstLineHeader.Split(delimiterChars);
        if (allvalues.Length < 2)
        {   return toReturn;    }

        string toParse = allvalues[1];

        try
        {
            toReturn = int.Parse(toParse);
        }
        catch
        {
            toReturn = -1;
            return toReturn;
        }

        return toReturn;
    }

    #endregion

    #region "private functions"

    /// <summary>
    /// Connects to the IP and port specified waiting until the connection is built (see Timeout)
    /// </summary>
    /// <param name="ip">the IP to connect to</param>
    /// <param name="port">the port where to connect to</param>
    /// <param name="timeoutSeconds">The timeout in Seconds</param>
    /// <returns>a TcpClient with the connection to the specified IP and PORT, null if it could not connect</returns>
    private static TcpClient GetConnectionTimeOut(string ip, int port, int timeoutSeconds)
        {
        TcpClient tcpclient = new TcpClient();
        // The asynchronous connect lets the wait be limited to timeoutSeconds. A blocking connect
        // has no timeout.
        IAsyncResult result = tcpclient.BeginConnect(ip, port, null, null);
        System.Threading.WaitHandle wHandle = result.AsyncWaitHandle;
        
        try
        {
            // The handle can be signalled by a failed connect too, so Connected is checked as
            // well.
            if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutSeconds), false) || !tcpclient.Connected)
            {
                tcpclient.Close();
                // The exception is thrown only so the catch below turns it into a null result.
                throw new TimeoutException();
            }
        }
        catch
        {
            return null;
        }
        wHandle.Close();
        return tcpclient;
    }

    /// <summary>
    /// builds an array of bytes with the message provided and sends it
    /// on the tcpclient provided, using the timeout given as write timeout.
    /// </summary>
    /// <param name="msg">the message to send</param>
    /// <param name="sock">the tcp client with the connection to the device</param>
    /// <param name="timeoutSeconds">the write timeout in seconds</param>
    /// <returns>the network stream the message was written to</returns>
    private static NetworkStream SendSOAPBytes(string msg, ref TcpClient sock, int timeoutSeconds)
        {
        NetworkStream toReturn = null;
        // The request is encoded as ASCII, so any character above 127 is sent as "?".
        Byte[] sendBytes = Encoding.ASCII.GetBytes(msg);

        toReturn = sock.GetStream();

        if (toReturn.CanWrite)
            {
            if (toReturn.CanTimeout)
                {   toReturn.WriteTimeout = (timeoutSeconds * 1000); }
            toReturn.Write(sendBytes, 0, sendBytes.Length);
            }
        return toReturn;
        }

    /// <summary>
    /// Reads the answer from the stream as an array of bytes and returns it as a string.
    /// If something is wrong, it will quit the read at timeoutSeconds.
    /// </summary>
    /// <param name="stream">the stream to read from</param>
    /// <param name="streamSize">the size of the buffer</param>
    /// <param name="timeoutSeconds">the timeout in seconds</param>
    /// <returns>the string read, null if otherwise</returns>
    /// <remarks>
    /// The first reason to read as bytes is because the message to check will be a SOAP call on
    /// a specific TCP port. The typical method of returning the memorystream of the tcpclient is 
    /// not being an option in this case because the .get_GetStream will block the message indefinitely
    /// without any timeout options
    /// </remarks>
    private static string getSOAPAnswer(ref NetworkStream stream, int streamSize, int timeoutSeconds)
    {
        // The read buffer matches the socket's receive buffer size, so one Read can drain what the
        // socket holds.
        Byte[] readBytes = new byte[streamSize];
        int clength; 
        int msglength;
        int readBytesSize;
        bool timedOut = false;
        string[] delimiterChars = { "Content-Length:"};
        
        StringBuilder returnvalue = new StringBuilder();
        if (stream == null | streamSize <1)
            { return "";}

        DateTime timeOut = DateTime.UtcNow.AddSeconds(timeoutSeconds);

        // ReadTimeout bounds each single Read call. The DateTime deadline bounds the whole loop
        // across many reads.
        stream.ReadTimeout = (timeoutSeconds * 1000);
        do
        {
            readBytesSize = stream.Read(readBytes, 0, streamSize);
            returnvalue.AppendFormat("{0}", System.Text.Encoding.ASCII.GetString(readBytes, 0, readBytesSize));
            timedOut = (DateTime.Compare(DateTime.UtcNow, timeOut) >= 0);
        } while (!returnvalue.ToString().Contains("<") & !timedOut);

        // On timeout, whatever partial text was read is returned, and null is returned only if
        // nothing arrived.
        if (timedOut)
        {
            if (returnvalue == null)
                { return null; }
            if (string.IsNullOrEmpty(returnvalue.ToString()))
                { return null; }
            if (returnvalue.ToString().Length > 0)
            {
                return returnvalue.ToString();
            }

            return null;
        }

        int xmlBegin = returnvalue.ToString().IndexOf("<");
        string cameraXMLtmp = "";
        string camerahttp = "";
        if (xmlBegin != -1)
        {
            cameraXMLtmp = returnvalue.ToString().Substring(returnvalue.ToString().IndexOf("<"));
            camerahttp = returnvalue.ToString().Substring(0, xmlBegin);
        }

        // The header up to the first "<" is searched case-insensitively for "Content-Length:", and
        // the text after it is split on whitespace, so the length may follow after any number of
        // spaces.
        int lengthAt = camerahttp.ToLower().IndexOf(delimiterChars[0].ToLower());
        if (lengthAt == -1)
        {
            // Without Content-Length the reply ends when the camera closes the connection, as the
            // request's "Connection: Close" asks. A chunked body is joined back from its chunks,
            // each a hex size line and that many bytes, up to the chunk of size 0.
            while ((readBytesSize = stream.Read(readBytes, 0, streamSize)) > 0)
                returnvalue.AppendFormat("{0}", System.Text.Encoding.ASCII.GetString(readBytes, 0, readBytesSize));
            if (!camerahttp.ToLower().Contains("chunked"))
                return returnvalue.ToString();

            string chunked = returnvalue.ToString();
            int at = chunked.IndexOf("\r\n\r\n") + 4;
            int chunkSize;
            returnvalue.Length = at;
            while ((chunkSize = Convert.ToInt32(chunked.Substring(at, chunked.IndexOf("\r\n", at) - at), 16)) > 0)
            {
                at = chunked.IndexOf("\r\n", at) + 2;
                returnvalue.Append(chunked, at, chunkSize);
                at += chunkSize + 2;
            }
            return returnvalue.ToString();
        }
        String[] split = camerahttp.Substring(lengthAt + delimiterChars[0].Length).Split(new Char[] { });

        int wStr = 0;
        // Tokens are skipped until one is numeric. An empty token from a double space is skipped
        // the same way.
        while (!Information.IsNumeric(split[wStr]))
        {
            ++wStr;
        }

        if (!Information.IsNumeric(split[wStr]))
        {
            return null;
        }

        clength = int.Parse(split[wStr]);

        // The body is measured in bytes to match Content-Length, which counts bytes. For example,
        // with clength 500 and 320 body bytes already read, the next loop asks for at most 180
        // more.
        msglength = Encoding.Default.GetBytes(cameraXMLtmp).Length;

        // If the first read already holds the whole body, the reply is returned as it was read,
        // headers included.
        if (msglength >= clength)
        {
            return returnvalue.ToString();
        }

        // The second phase gets a fresh timeout window, so the whole call can take up to twice
        // timeoutSeconds.
        timeOut = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // The buffer is reset to just the body. The header is added back in front when the reply
        // is returned.
        returnvalue.Length = 0;
        returnvalue.AppendFormat("{0}", cameraXMLtmp);
        do
        {
            // Each read is capped at the bytes still missing, so it never asks for more than
            // Content-Length promises.
            readBytesSize = stream.Read(readBytes, 0, System.Math.Min(streamSize, (clength - msglength)));
            returnvalue.AppendFormat("{0}", System.Text.Encoding.ASCII.GetString(readBytes, 0, readBytesSize));
            msglength += readBytesSize;
            timedOut = (DateTime.Compare(DateTime.UtcNow, timeOut) >= 0);
        } while (msglength < clength & !timedOut);

        if (timedOut)
        {
            return null;
        }

        return camerahttp + returnvalue.ToString();
    }

    #endregion
    }

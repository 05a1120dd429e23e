using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WeldaVel.BrilariaCommCS
{
    public class BrilariaBytesComm
    {
        public byte[] m_bytes;
        public int m_iLength;

        public BrilariaBytesComm()
        {
            this.m_bytes = new byte[1024];
        }
    };

    public class TCPMessages
    {
        private bool m_bListen;
        // Each client session runs on a thread of its own and gets its own buffers there, and a
        // handler's SetAnswer, called on that thread, fills that session's answer.
        [ThreadStatic] private static BrilariaBytesComm m_recvBytes;
        [ThreadStatic] private static BrilariaBytesComm m_sendBytes;
        [ThreadStatic] private static byte[] m_sizeBytes;
        public event EventHandler NewTCPMsg;
        private ManualResetEvent tcpClientConnected = new ManualResetEvent(false);

        /// <summary>
        /// Runs the accept loop on a thread of its own. StopListen has it end within about one
        /// second.
        /// </summary>
        public void ListenAt(int port)
        {
            Thread th = new Thread(
                delegate()
                {
                    ListenTH(port);
                });
            th.Start();
        }

        public void StopListen()
        {
            this.m_bListen = false;
        }

        private void ListenTH(int port)
        {
            TcpListener server = null;
            try
            {
                server = new TcpListener(IPAddress.Any, port);

                // Start listening for client requests.
                server.Start();

                this.m_bListen = true;
                bool clientHandled = false;
                // Enter the listening loop.
                while (this.m_bListen)
                {
                    // Set the event to nonsignaled state.
                    tcpClientConnected.Reset();

                    // Start to listen for connections from a client.
                    server.BeginAcceptTcpClient(
                        new AsyncCallback(DoAcceptTcpClientCallback),
                        server);

                    // Wait until a connection is made and processed before
                    // continuing.
                    clientHandled = false;
                    // Waits in 1 s steps until the client is handled, or issues a new accept after
                    // about 15 s even when the previous one is still pending.
                    for (int count = 1; !clientHandled; count++)
                    {
                        clientHandled = tcpClientConnected.WaitOne(1000); // 1 second timeout
                        if (count > 15)
                            break;
                        if (!this.m_bListen)
                            return;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Handles one client until it closes the connection. Each message starts with a 4-byte
        /// length prefix, but only the low 16 bits are read.
        /// </summary>
        public void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            TcpClient client = null;
            try
            {
                if (!this.m_bListen)
                    return;

                // Get the listener that handles the client request.
                TcpListener listener = (TcpListener)ar.AsyncState;

                // End the operation.
                client = listener.EndAcceptTcpClient(ar);

                client.ReceiveTimeout = 20000;
                NetworkStream stream = client.GetStream();

                m_sizeBytes = new byte[4];
                m_recvBytes = new BrilariaBytesComm();
                m_sendBytes = new BrilariaBytesComm();

                // The prefix and the payload may each arrive over several reads.
                while (ReadAll(stream, m_sizeBytes, m_sizeBytes.Length) == m_sizeBytes.Length)
                {
                    int length = BitConverter.ToInt16(m_sizeBytes, 0);
                    // A length that does not fit the 1024-byte buffer ends the session.
                    if (length < 0 || length > m_recvBytes.m_bytes.Length)
                        break;

                    m_recvBytes.m_iLength = length;
                    if (ReadAll(stream, m_recvBytes.m_bytes, m_recvBytes.m_iLength) < length)
                        break;

                    // Handlers answer by calling SetAnswer. A zero length afterwards means no
                    // handler answered, and "NO_ANSWER" is sent.
                    m_sendBytes.m_iLength = 0;
                    EventHandler newTCPMsg = NewTCPMsg;
                    if (newTCPMsg != null)
                        newTCPMsg(m_recvBytes, null);

                    if (m_sendBytes.m_iLength == 0)
                        SetAnswer("NO_ANSWER");

                    stream.Write(m_sendBytes.m_bytes, 0, m_sendBytes.m_iLength);
                }
            }
            catch
            {
            }
            finally
            {
                // However the session ends, the client is closed and the calling thread continues.
                if (client != null)
                    client.Close();
                tcpClientConnected.Set();
            }
        }

        /// <summary>
        /// Reads until count bytes have arrived or the client closes, and returns how many arrived.
        /// </summary>
        private static int ReadAll(NetworkStream stream, byte[] buffer, int count)
        {
            int total = 0;
            int read = 1;
            while (total < count && read != 0)
            {
                read = stream.Read(buffer, total, count - total);
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Writes a 4-byte length in host byte order, then ASCII text. An answer longer than 1020
        /// characters does not fit the buffer.
        /// </summary>
        public void SetAnswer(string answer)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(answer.Length), 0, m_sendBytes.m_bytes, 0, 4);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(answer), 0, m_sendBytes.m_bytes, 4, answer.Length);

            m_sendBytes.m_iLength = 4 + answer.Length;
        }
    }
}

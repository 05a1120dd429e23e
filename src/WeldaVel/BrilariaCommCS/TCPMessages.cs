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
        private BrilariaBytesComm m_recvBytes;
        private BrilariaBytesComm m_sendBytes;
        private byte[] m_sizeBytes;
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

                this.m_sizeBytes = new byte[4];
                this.m_recvBytes = new BrilariaBytesComm();
                this.m_sendBytes = new BrilariaBytesComm();

                // Start listening for client requests.
                server.Start();

                this.m_bListen = true;
                bool timeout = false;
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
                    timeout = false;
                    // Waits in 1 s steps until the client is handled, or issues a new accept after
                    // about 15 s even when the previous one is still pending.
                    for (int count = 1; !timeout; count++)
                    {
                        timeout = tcpClientConnected.WaitOne(1000); // 1 second timeout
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
            try
            {
                if (!this.m_bListen)
                    return;

                // Get the listener that handles the client request.
                TcpListener listener = (TcpListener)ar.AsyncState;

                // End the operation.
                TcpClient client = listener.EndAcceptTcpClient(ar);

                client.ReceiveTimeout = 20000;
                NetworkStream stream = client.GetStream();

                while (stream.Read(this.m_sizeBytes, 0, 4) != 0)
                {
                    int length = BitConverter.ToInt16(this.m_sizeBytes, 0);
                    // A length that does not fit the 1024-byte buffer ends the session.
                    if (length < 0 || length > this.m_recvBytes.m_bytes.Length)
                        break;

                    this.m_recvBytes.m_iLength = length;
                    stream.Read(this.m_recvBytes.m_bytes, 0, this.m_recvBytes.m_iLength);

                    // Handlers answer by calling SetAnswer. A zero length afterwards means no
                    // handler answered, and "NO_ANSWER" is sent.
                    this.m_sendBytes.m_iLength = 0;
                    EventHandler newTCPMsg = NewTCPMsg;
                    if (newTCPMsg != null)
                        newTCPMsg(this.m_recvBytes, null);

                    if (this.m_sendBytes.m_iLength == 0)
                        SetAnswer("NO_ANSWER");

                    stream.Write(this.m_sendBytes.m_bytes, 0, this.m_sendBytes.m_iLength);
                }

                client.Close();

                // Signal the calling thread to continue.
                tcpClientConnected.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a 4-byte length in host byte order, then ASCII text. An answer longer than 1020
        /// characters does not fit the buffer.
        /// </summary>
        public void SetAnswer(string answer)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(answer.Length), 0, this.m_sendBytes.m_bytes, 0, 4);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(answer), 0, this.m_sendBytes.m_bytes, 4, answer.Length);

            this.m_sendBytes.m_iLength = 4 + answer.Length;
        }
    }
}

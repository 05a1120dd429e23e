/*
 * Drives TCPMessages over loopback using a framing in which each message and each answer is a
 * four-byte BitConverter length followed by ASCII text. A NewTCPMsg handler reads the message from
 * the BrilariaBytesComm sender and calls SetAnswer on the server. The tests check the answer each
 * session gets back, including when no answer is set, when a message arrives in pieces and when
 * two sessions overlap.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WeldaVel.BrilariaCommCS;
using Xunit;

namespace WeldaVel.Tests
{
    public class TcpMessagesTests
    {
        private static TcpClient Connect(int port)
        {
            // Tries up to 52 times, 100 ms apart, so the test waits about five seconds for the
            // port opened by ListenAt to accept connections.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException)
                {
                    if (attempt > 50)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        private static string Send(NetworkStream stream, string message)
        {
            // The length counts characters, which equals bytes for ASCII text; PING 1 sends 6 and
            // then its six bytes.
            stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
            stream.Write(Encoding.ASCII.GetBytes(message), 0, message.Length);
            return Answer(stream);
        }

        private static string Answer(NetworkStream stream)
        {
            byte[] answer = new byte[1024];
            int read = stream.Read(answer, 0, answer.Length);
            // One Read takes the whole answer; for PONG 1 it returns 10 bytes, a prefix of 6
            // followed by six bytes of text.
            Assert.Equal(read - 4, BitConverter.ToInt32(answer, 0));
            return Encoding.ASCII.GetString(answer, 4, read - 4);
        }

        [Fact]
        public void HandlersAnswerAndStopListenEndsIt()
        {
            int port = Temp.FreePort();

            TCPMessages server = new TCPMessages();
            server.NewTCPMsg += (sender, e) =>
            {
                BrilariaBytesComm message = (BrilariaBytesComm)sender;
                string text = Encoding.ASCII.GetString(message.m_bytes, 0, message.m_iLength);
                if (text.StartsWith("PING"))
                    server.SetAnswer("PONG " + text.Substring(5));
            };
            server.ListenAt(port);

            using (TcpClient client = Connect(port))
            {
                NetworkStream stream = client.GetStream();
                Assert.Equal("PONG 1", Send(stream, "PING 1"));
                // The handler sets no answer for HELLO, so the server sends NO_ANSWER, and the
                // next PING shows that the session still works.
                Assert.Equal("NO_ANSWER", Send(stream, "HELLO"));
                Assert.Equal("PONG 2", Send(stream, "PING 2"));

                // A payload that arrives in two pieces is still one message.
                client.NoDelay = true;
                // The prefix 8 covers both pieces, PI and NG 345; NoDelay and the pause send them
                // as separate segments.
                stream.Write(BitConverter.GetBytes(8), 0, 4);
                stream.Write(Encoding.ASCII.GetBytes("PI"), 0, 2);
                Thread.Sleep(300);
                stream.Write(Encoding.ASCII.GetBytes("NG 345"), 0, 6);
                Assert.Equal("PONG 345", Answer(stream));
            }

            server.StopListen();
            // After StopListen and a pause, a new connection to the port is refused.
            Thread.Sleep(2000);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void ConcurrentSessionsKeepTheirOwnMessages()
        {
            int port = Temp.FreePort();
            ManualResetEvent slowStarted = new ManualResetEvent(false);
            ManualResetEvent otherAnswered = new ManualResetEvent(false);

            TCPMessages server = new TCPMessages();
            server.NewTCPMsg += (sender, e) =>
            {
                BrilariaBytesComm message = (BrilariaBytesComm)sender;
                // A slow handler reads its message only after the other session has been answered.
                if (message.m_bytes[0] == 'S')
                {
                    slowStarted.Set();
                    // The wait is bounded at five seconds, so a failed test cannot leave the
                    // handler blocked for good.
                    otherAnswered.WaitOne(5000);
                }
                server.SetAnswer("ECHO " + Encoding.ASCII.GetString(message.m_bytes, 0, message.m_iLength));
            };
            server.ListenAt(port);

            using (TcpClient first = Connect(port))
            using (TcpClient second = Connect(port))
            {
                Assert.Equal("ECHO FAST 1", Send(first.GetStream(), "FAST 1"));
                // The first session stays open, so the listener accepts the second one about 16 s later.
                second.GetStream().Write(BitConverter.GetBytes(4), 0, 4);
                second.GetStream().Write(Encoding.ASCII.GetBytes("SLOW"), 0, 4);
                // The 30-second wait covers the delayed accept of the second session.
                Assert.True(slowStarted.WaitOne(30000));
                // FAST 2 is answered while the SLOW handler is still blocked, and the SLOW session
                // still gets its own echo rather than the FAST answer set in between.
                Assert.Equal("ECHO FAST 2", Send(first.GetStream(), "FAST 2"));
                otherAnswered.Set();
                Assert.Equal("ECHO SLOW", Answer(second.GetStream()));
            }
            server.StopListen();
        }
    }
}

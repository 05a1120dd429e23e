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
            stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
            stream.Write(Encoding.ASCII.GetBytes(message), 0, message.Length);
            byte[] answer = new byte[1024];
            int read = stream.Read(answer, 0, answer.Length);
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
                Assert.Equal("NO_ANSWER", Send(stream, "HELLO"));
                Assert.Equal("PONG 2", Send(stream, "PING 2"));
            }

            server.StopListen();
            Thread.Sleep(2000);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ServerUdp.Tests
{
    // All tests share port 5010, so they stay in this one class and run one at a time.
    public class ServerUdpTests : IDisposable
    {
        const string Prompt = "Please enter the server interface ip address : ";
        Process server;

        void start()
        {
            var info = new ProcessStartInfo("dotnet", "ServerUdp.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            server = Process.Start(info);
        }

        string readLine()
        {
            Task<string> line = server.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(20000));
            return line.Result;
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }

        [Fact]
        public void PromptRepeatsUntilAddressIsValid()
        {
            start();
            Assert.Equal(Prompt, readLine());
            foreach (string bad in new[] { "", "1.2.3", "1..2.3", "256.0.0.1", "-1.0.0.1" })
            {
                server.StandardInput.WriteLine(bad);
                Assert.Equal(Prompt, readLine());
            }
            server.StandardInput.WriteLine("127.0.0.1");
            Assert.Equal("Waiting for data...", readLine());
        }

        [Fact]
        public void ReceivesDatagramsFromAnySender()
        {
            start();
            server.StandardInput.WriteLine("127.0.0.1");
            Assert.Equal(Prompt, readLine());
            Assert.Equal("Waiting for data...", readLine());
            using (var sender = new UdpClient())
            {
                sender.Send(new byte[] { 1, 2 }, 2, new IPEndPoint(IPAddress.Loopback, 5010));
                sender.Send(new byte[] { 3 }, 1, new IPEndPoint(IPAddress.Loopback, 5010));
            }
            // The socket's receive queue (tx_queue:rx_queue) empties once the server has read both.
            string queue = null;
            for (int tries = 0; tries < 50 && queue != "00000000:00000000"; tries++)
            {
                Thread.Sleep(100);
                queue = File.ReadAllLines("/proc/net/udp").Single(l => l.Contains("0100007F:1392"))
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)[4];
            }
            Assert.Equal("00000000:00000000", queue);
        }

        [Fact]
        public void PrintsStackTraceAndEndsWhenPortIsTaken()
        {
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, 5010)))
            {
                start();
                server.StandardInput.WriteLine("127.0.0.1");
                Assert.Equal(Prompt, readLine());
                Assert.StartsWith("   at ", readLine());
                Assert.True(server.WaitForExit(20000));
            }
        }
    }
}

/*
 * Runs the built server as a child dotnet process, writes answers to its standard input and checks
 * each line it prints. Each test calls start, then reads output through readLine, and xUnit calls
 * Dispose after each test to kill the process. The tests cover the address prompt, datagrams
 * received on port 5010, and what happens when that port is already bound.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
            // Bounds each read at 20 seconds, so a silent server fails the test instead of hanging
            // it; a null result means the output stream ended.
            Assert.True(line.Wait(20000));
            return line.Result;
        }

        public void Dispose()
        {
            // Waiting after Kill lets the process release port 5010 before the next test starts.
            server.Kill();
            server.WaitForExit();
        }

        [Fact]
        public void PromptRepeatsUntilAddressIsValid()
        {
            start();
            Assert.Equal(Prompt, readLine());
            // Each input here must be rejected: empty, too few parts, an empty part, an octet
            // above 255, and a negative value.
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
            // The address can be written before the prompt is read because the input pipe buffers
            // it.
            server.StandardInput.WriteLine("127.0.0.1");
            Assert.Equal(Prompt, readLine());
            Assert.Equal("Waiting for data...", readLine());
            using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Binding to port 0 lets the OS pick a free port, which is read back to build the
                // expected line.
                int port = ((IPEndPoint)sender.Client.LocalEndPoint).Port;
                foreach (string text in new[] { "one", "two" })
                {
                    sender.Send(System.Text.Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, 5010));
                    Assert.Equal("Received from 127.0.0.1:" + port + " : " + text, readLine());
                }
            }
        }

        [Fact]
        public void PrintsStackTraceAndEndsWhenPortIsTaken()
        {
            // Holding port 5010 makes the server's bind fail, so it should print a stack trace and
            // exit.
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

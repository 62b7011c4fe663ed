using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServerUdp
{
    class ServerUdp
    {
        static void Main(string[] args)
        {
            UdpClient udpClient = null;
            try
            {
                int serverPort = 5010;
                string ipValue = null;

                // ipValue starts null, which the check treats as invalid, so the prompt always
                // runs at least once and repeats until the check returns false.
                while (checkIfIpValidFormat(ipValue))
                {
                    Console.WriteLine("Please enter the server interface ip address : ");
                    ipValue = Console.ReadLine();
                }

                IPAddress ipCurrent = IPAddress.Parse(ipValue);

                // Creates a UdpClient for reading incoming data on predefined ip and port number.
                udpClient = new UdpClient(new IPEndPoint(ipCurrent, serverPort));

                Console.WriteLine("Waiting for data...");

                // Only an exception leaves this loop, and the finally block then closes the
                // socket.
                while (true)
                {
                    // Creates an IPEndPoint to record the IP Address and port number of the sender. 
                    // The IPEndPoint will allow you to read datagrams sent from any source.
                    IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, serverPort);
                    // Blocks until a message returns on this socket from a remote host.
                    Byte[] receiveBytes = udpClient.Receive(ref RemoteIpEndPoint);                
                    Console.WriteLine("Received from " + RemoteIpEndPoint.Address + ":" + RemoteIpEndPoint.Port + " : " + Encoding.UTF8.GetString(receiveBytes));
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                if (udpClient != null)
                    udpClient.Close();
            }
        }


        private static bool checkIfIpValidFormat(string ipAddress)
        {
            bool invalidIpFormat = true;
            if (string.IsNullOrWhiteSpace(ipAddress))
                return invalidIpFormat;

            string[] splitValues = ipAddress.Split('.');
            if (splitValues.Length != 4)
                return invalidIpFormat;

            foreach (var splitValue in splitValues)
            {
                int testingNumber;
                // Empty parts such as those in "1..2.3" fail to parse here and are rejected.
                if (!int.TryParse(splitValue, out testingNumber))
                    return invalidIpFormat;
                if (testingNumber > 255 || testingNumber < 0)
                {
                    return invalidIpFormat;
                }
            }

            invalidIpFormat = false;
            return invalidIpFormat;
        }
    }
}

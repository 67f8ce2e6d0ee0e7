// Stands in for an Xbox One console, a device these machines lack: it listens on UDP
// 127.0.0.1:5050, switches on when a power-on packet carries its own Live ID, and then answers
// pings. It starts switched off and runs until it is stopped.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace XboxConsole {
    class Program {
        static void Main(string[] args) {
            string liveId = args[0].ToUpper();
            bool isOn = false;
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5050));
            Console.WriteLine("Listening on 127.0.0.1:5050 as " + liveId + ", switched off.");
            while (true) {
                IPEndPoint sender = null;
                byte[] packet = udp.Receive(ref sender);
                string line = sender + " sent " + BitConverter.ToString(packet).Replace('-', ' ') + ": ";
                // A 6-byte header (type, big-endian payload length, two zero bytes), then exactly
                // the declared payload.
                if (packet.Length < 6 || packet.Length != 6 + (packet[2] << 8 | packet[3])) {
                    Console.WriteLine(line + "ignored, its length does not match its header.");
                }
                else if (packet[0] == 0xdd && packet[1] == 0x02) {
                    // Power on: 0x00, the ID's length, the ID, 0x00.
                    if (packet.Length < 8 || packet.Length != 6 + packet[7] + 3) {
                        Console.WriteLine(line + "power on, ignored, its ID's length does not match.");
                        continue;
                    }
                    string id = Encoding.UTF8.GetString(packet, 8, packet[7]);
                    if (id.ToUpper() == liveId) {
                        isOn = true;
                        Console.WriteLine(line + "power on for " + id + ", switched on.");
                    }
                    else {
                        Console.WriteLine(line + "power on for " + id + ", not this console, " + (isOn ? "still on." : "stays off."));
                    }
                }
                else if (packet[0] == 0xdd && packet[1] == 0x00) {
                    if (isOn) {
                        udp.Send(new byte[] { 0xdd, 0x01, 0x00, 0x00, 0x00, 0x00 }, 6, sender);
                        Console.WriteLine(line + "ping, answered.");
                    }
                    else {
                        Console.WriteLine(line + "ping, switched off, no answer.");
                    }
                }
                else {
                    Console.WriteLine(line + "unknown type, ignored.");
                }
            }
        }
    }
}

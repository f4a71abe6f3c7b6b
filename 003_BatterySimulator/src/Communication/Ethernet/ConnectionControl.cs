using System;
using System.Net;
using System.Net.Sockets;

namespace BatterySimulator.Communication.Ethernet
{
    /// <summary>
    /// Quick reachability probes for TCP and UDP endpoints. Each probe opens a client and always
    /// closes it in the finally block.
    /// </summary>
    internal class ConnectionControl
    {
        /// <summary>
        /// Checks if the TcpClient is ready to send data
        /// </summary>
        internal static bool IsTcpClientReadyToSend(string ipAddress, int port)
        {
            // Connect blocks until it succeeds or the OS gives up. A SocketException maps to
            // false. A malformed address throws FormatException from IPAddress.Parse, which is not
            // caught.
            TcpClient client = new();
            try
            {
                // Sunucuya bağlan
                client.Connect(IPAddress.Parse(ipAddress), port);

                // Veri göndermek için bağlantı durumunu kontrol et
                if (client.GetStream().CanWrite)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                // Bağlantıyı kapat
                client.Close();
            }
        }

        /// <summary>
        /// Checks if the UdpClient is ready to send data
        /// </summary>
        internal static bool IsUdpClientReadyToSend(string ipAddress, int port)
        {
            // A true result only means the datagram was handed to the local stack. UDP gives no
            // acknowledgement that anything is listening.
            // The address is parsed before the client is made and outside the try block, so a
            // malformed address throws instead of returning false, and leaves nothing open.
            IPEndPoint serverEndpoint = new(IPAddress.Parse(ipAddress), port);
            UdpClient client = new();
            string message = "Merhaba, UDP Server!";

            try
            {
                // Mesajı ASCII kodlamasına çevir
                byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(message);

                // Mesajı gönder
                int bytesSent = client.Send(messageBytes, messageBytes.Length, serverEndpoint);

                Console.WriteLine(string.Format("Başarıyla {0} byte gönderildi.", bytesSent));

                return true;
            }
            catch (SocketException e)
            {
                // The same SocketException path covers unreachable networks and a refused send,
                // and both return false.
                Console.WriteLine(string.Format("Socket Hatası: {0}, Hata Mesajı: {1}", e.SocketErrorCode, e.Message));

                return false;
            }
            finally
            {
                // Kaynakları serbest bırak
                client.Close();
            }
        }

        /// <summary>
        /// Checks if the UdpClient is ready to listen for data
        /// </summary>
        internal static bool IsUdpClientReadyToListen(string ipAddress, int port)
        {
            // UDP istemcisinin hangi IP ve port numarasını dinleyeceğini belirt
            // Parsed before the port is bound, so a malformed address leaves nothing bound.
            IPEndPoint remoteEp = new(IPAddress.Parse(ipAddress), 0);

            // Yerel IP ve port numarasında dinleme yapılacak bir UDP istemcisi oluştur
            UdpClient client = new(port);

            // Bağlantı zaman aşımını ayarla
            client.Client.ReceiveTimeout = 5000; // 5000 milisaniye

            // Binds the local port, not the remote address. The constructor throws if the port is
            // already in use. A 5 s receive timeout surfaces as a SocketException and returns
            // false. Any datagram that arrives returns true, whichever host sent it.
            try
            {
                // Veriyi al
                byte[] receivedData = client.Receive(ref remoteEp);
                string receivedMessage = System.Text.Encoding.UTF8.GetString(receivedData);

                Console.WriteLine("Mesaj alındı.");

                return true;
            }
            catch (SocketException e)
            {
                Console.WriteLine("Hata oluştu: " + e.Message);
                return false;
            }
            finally
            {
                // UDP istemcisini kapat
                client.Close();
                new UdpClient(port).Close();
            }
        }
    }
}

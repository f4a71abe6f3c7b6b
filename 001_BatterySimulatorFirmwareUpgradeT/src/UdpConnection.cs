/*
 * Opens one UDP client for sending and another on port 54313 for replies. A polling loop sorts
 * each reply by its text into public flags and strings that other code reads, and FLASH_CONTROL_OK
 * replies also go out through the messenger. InitializeUdpConnection must succeed before
 * StartUdpListener, which blocks its caller until the receive client is closed or fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;

namespace BatterySimulatorFirmwareUpgradeTool
{
    class UdpConnection
    {
        /// <summary>
        /// Bound to local port 55655 and exposed together with UdpEndpoint, the device address on
        /// port 54312.
        /// </summary>
        public UdpClient UdpClient; // UDP istemcisi
        UdpClient udpClient_Recv; // UDP istemcisi
        public IPEndPoint UdpEndpoint; // UDP son nokta bilgisi
        private UdpClient listener; // UDP dinleyici
        private IPEndPoint remoteEP; // Uzak son nokta bilgisi

        public bool IsUpdateStarted = false;

        /// <summary>
        /// Set when a reply carrying the revision text arrives; nothing here resets it.
        /// </summary>
        public bool Software_Rev_Rec = false;

        public List<string> UdpMessages;

        /// <summary>
        /// Holds the whole text of the latest reply containing RECVD; it starts as a single space.
        /// </summary>
        public string ReceivedFileSegment = " ";

        /// <summary>
        /// Starts true and is set true on every FLASH_WRITE_OK reply; this class never clears it.
        /// </summary>
        public bool IsWrittenFileSegment = true;

        public string FlashControlMessage = " "; // FLASH_CONTROL_OK mesajı için değişken
        /// <summary>
        /// UDP bağlantısını başlatır. IP adresi, port ve diğer bağlantı bilgilerini ayarlar.
        /// </summary>
        public bool InitializeUdpConnection(string ipAddress)
        {
            try
            {
                UdpClient = new UdpClient(55655);
                udpClient_Recv = new UdpClient(54313);
                UdpEndpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 54312);

                // Uzak son nokta bilgisi
                remoteEP = new IPEndPoint(IPAddress.Any, 54313);

                return true;
            }
            catch (Exception)
            {
                // An unparsable address or a port already in use lands here. Close() frees
                // whichever client was opened, and the null-conditional calls skip any not yet
                // created.
                Close();
                LogManager.Instance.AppendLogMessage("Connection failed!");
                return false;
            }
        }

        /// <summary>
        /// Frees both ports; a listener polling the receive client ends quietly.
        /// </summary>
        public void Close()
        {
            UdpClient?.Close();
            udpClient_Recv?.Close();
        }

        /// <summary>
        /// UDP mesajlarını dinlemeye başlar ve gelen mesajları işler.
        /// </summary>
        public void StartUdpListener()
        {
            // If InitializeUdpConnection has not run, this is null, and the first poll throws an
            // error that the general catch logs.
            listener = udpClient_Recv; // Alıcı UDP istemcisini ata
            UdpMessages = new List<string>(); // Gelen mesajları saklamak için liste

            try
            {
                while (true)
                {
                    // Available is checked without blocking or sleeping, so the loop spins and
                    // leaves only through an exception.
                    if (listener.Available > 0)
                    {
                        // A reply whose raw bytes contain this value anywhere is dropped, unless
                        // it already matched the revision text, which is checked first.
                        byte skipMarker = 0xED;
                        byte[] receivedData = listener.Receive(ref remoteEP);
                        string receivedText = Encoding.ASCII.GetString(receivedData);

                        // Only an exact OK is ignored. The checks below use Contains, so the first
                        // match wins: a text with both UPDATE_STARTED and RECVD only sets
                        // IsUpdateStarted.
                        if (receivedText != "OK")
                        {
                            if (receivedText.Contains("SOFTWARE REV: v"))
                            {
                                Software_Rev_Rec = true;
                                LogManager.Instance.AppendLogMessage(receivedText);
                                continue;
                            }

                            else if(Array.IndexOf(receivedData, skipMarker) >= 0)
                            {

                            }

                            else if (receivedText.Contains("FLASH_WRITE_OK"))
                            {
                                LogManager.Instance.AppendLogMessage(receivedText);
                                IsWrittenFileSegment = true;
                                continue;
                            }

                            else
                            {
                                if (receivedText.Contains("FLASH_CONTROL_OK"))
                                {
                                    FlashControlMessage = receivedText; // FLASH_CONTROL_OK mesajını sakla
                                    // FLASH_CONTROL_OK mesajını terminale yazdır
                                    LogManager.Instance.AppendLogMessage(receivedText);
                                    // Registered recipients get the full reply text; the messenger
                                    // holds them by weak reference.
                                    WeakReferenceMessenger.Default.Send(new FlashControlOkMessage(receivedText));
                                }
                                else if (receivedText.Contains("UPDATE_STARTED"))
                                {
                                    IsUpdateStarted = true;
                                    continue;
                                }
                                else if (receivedText.Contains("RECVD"))
                                {
                                    System.Console.WriteLine(receivedText);
                                    ReceivedFileSegment = receivedText;
                                }
                                else if (receivedText.Contains("WRTTN"))
                                {
                                    System.Console.WriteLine(receivedText);
                                }
                            }
                        }



                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, such as a socket error, is logged once and the listener
                // stops; nothing here restarts it.
                LogManager.Instance.AppendLogMessage("UDP dinleyici hatası: " + ex.Message);
            }
        }
    }
}

/*
 * Chooses between a CAN and an Ethernet communicator, both created up front, and sends
 * initialization and socket shutdown to whichever one was chosen last.
 * InitializeSelectedCommunicator must run first: it sets the selected communicator, builds a new
 * Frames around it, and then awaits that communicator's Initialize. Device listing always goes to
 * the CAN communicator, whatever transport is selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BatterySimulator.Communication.CAN;
using BatterySimulator.Communication.Ethernet;

namespace BatterySimulator.Communication

{
    public class CommunicationHandler
    {
        /// <summary>
        /// Stays null until InitializeSelectedCommunicator runs, which is why CloseSocket uses the
        /// null-conditional call.
        /// </summary>
        private ICommunicator selectedCommunicator;
        private CanCommunicator canCommunicator;
        private EthernetCommunicator ethernetCommunicator;
        /// <summary>
        /// Replaced on every initialization, so any reference taken earlier still points at the old
        /// transport.
        /// </summary>
        public Frames Frames;

        public CommunicationHandler()
        {
            canCommunicator = new CanCommunicator();
            ethernetCommunicator = new EthernetCommunicator();
        }


        /// <summary>
        /// All connection arguments go unchanged to whichever transport is picked. Any exception,
        /// including one from Initialize, is logged and turned into false.
        /// </summary>
        public async Task<bool> InitializeSelectedCommunicator(bool isSelectedEthernetCommunication, int baudrate, int boxId, string ipAddress, int commandPort, int reportingPort)

        {

            try
            {
                if (isSelectedEthernetCommunication)
                {
                    selectedCommunicator = ethernetCommunicator;
                    Frames = new Frames(selectedCommunicator);
                    return await selectedCommunicator.Initialize(baudrate, boxId, ipAddress, commandPort, reportingPort);
                }
                else
                {
                    selectedCommunicator = canCommunicator;
                    Frames = new Frames(selectedCommunicator);
                    return await selectedCommunicator.Initialize(baudrate, boxId, ipAddress, commandPort, reportingPort);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }       

        public ObservableCollection<string> GetDevices()
        {
            try
            {
                return canCommunicator.GetDeviceName();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Callers get null rather than an exception when the device lookup fails.
                return null;
            }

        }

        public void CloseSocket()
        {
            try
            {
                selectedCommunicator?.CloseSocket();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                
            }
           
        }


    }

}

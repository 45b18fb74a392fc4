using System;
using System.Text;
using Janus.Comms;
using Janus.Xml;
using Janus.Debug;
using Janus.Timer;
using Crestron.SimplSharp;
using Socket = Janus.Comms.Socket;

namespace Janus.Discovery
{
    #region UpnP Discovery

    /// <summary>
    /// Implementation of Discoverer interface for locating UpNp devices
    /// </summary>
    class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
        private bool _discoveryOn;
        private string _serviceType;
        private AsyncTimer _PollingTimer;

        public UpnpDiscoverer()
        {
            // SSDP multicast group. The HOST header written by MSearch stays fixed to this group
            // and port 1900, whatever SearchAddress holds.
            SearchAddress = "239.255.255.250";
            httpFetch.Initialise(null, null, null);
        }

        /// <summary>
        /// The address the M-SEARCH goes to, the UPnP multicast group unless set
        /// </summary>
        public string SearchAddress { get; set; }


        private UDP udp = new UDP();
        private HTTPClient httpFetch = new HTTPClient();

        public string PrinterName { get { return myDebugger.Name; } }

        /// <summary>
        /// Default implementation to allow for discovery of all Upnp devices
        /// regardless of service type
        /// </summary>
        public override void StartDiscovery()
        {
            // An empty service type is sent as an empty ST header value.
            StartDiscovery("");
        }

        /// <summary>
        /// Overloaded method to specify a UPnP service type. e.g. "urn:schemas-upnp-org:service:ContentDirectory:1"
        /// </summary>
        /// <param name="serviceType"></param>
        public void StartDiscovery(String serviceType)
        {
            myDebugger.PrintLine("Starting discovery");
            _serviceType = serviceType;
            //This class relies on a 239.255.255.250:1900 ConnectionUDP object to receive responses
            //It will also send the discovery messages
            //see http://www.upnp-hacks.org/upnp.html for more information on the UPnP protocol
            udp.DataRX -= DataReceive;
            // Removing before adding keeps handlers from stacking when StartDiscovery is called
            // more than once. Removing a handler that isn't attached does nothing.
            udp.SocketStatusChange -= OnConnectionChange;
            udp.DataRX += DataReceive;
            udp.SocketStatusChange += OnConnectionChange;
            // The first M-SEARCH goes out only once the socket reports CONNECTED, in
            // OnConnectionChange.
            udp.ConnectTo(SearchAddress, 1900);
        }

        /// <summary>
        /// Event handler for the ConnectionChange event from the UDP object. Connection to the correct address will
        /// begin broadcasting
        /// </summary>
        /// <param name="socket">The socket whose status changed</param>
        /// <param name="status">ConnectionStatus of the connection</param>
        private void OnConnectionChange(Socket socket, Socket.J_SocketStatus status)
        {
            //If the Comms are connected, start discovery by sending a 'M-SEARCH' message over the network
            if (Socket.J_SocketStatus.CONNECTED==status)
            {
                _discoveryOn = true;
                MSearch();
            }
            else if (Socket.J_SocketStatus.DISCONNECTED == status)
            {
                _discoveryOn = false;
                // Dropping the poll timer stops the repeated searches. A new one is started on the
                // next CONNECTED.
                if (_PollingTimer != null)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }
        }

        /// <summary>
        /// The discovery status of the UPNPDiscoverer
        /// </summary>
        public bool DiscoveryOn { get { return _discoveryOn; } }

        /// <summary>
        /// Stops discovery, and closes associated Comms
        /// </summary>
        public override void StopDiscovery()
        {
            myDebugger.PrintLine("Stopping discovery");
            // This relies on the DISCONNECTED status to clear _discoveryOn and the poll timer.
            udp.Disconnect();
        }

        //Send a UPnP 'M-SEARCH' msg over the network to discover UPnP devices
        private void MSearch()
        {
            myDebugger.PrintLine("Sending M-SEARCH");
            // MX:3 lets devices spread their replies over up to 3 seconds. The message ends with a
            // blank line, as HTTP over UDP requires.
            String searchString = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST: " + _serviceType + "\r\nMAN:\"ssdp:discover\"\r\nMX:3\r\n\r\n" ;
            byte[] array = Encoding.ASCII.GetBytes(searchString);
            udp.SendData(array);
            // Every send, timer-driven or not, stops the old timer and starts a fresh one, so
            // searches repeat every 10 s while connected.
            if (_PollingTimer != null)
            {
                _PollingTimer.Stop();
            }
            StartNewPollTimer();
        }

        //Re-sends the M-SEARCH message every 10 seconds.
        private void StartNewPollTimer()
        {
            _PollingTimer = new AsyncTimer("DiscoveryPollingTimer");
            _PollingTimer.Callback += TimerCalledBack;
            _PollingTimer.Start(10000);
        } 

        // Resend the M-SEARCH message
        private void TimerCalledBack(AsyncTimer from)
        {
            MSearch();
        }

        //Receives UDP responses from any uPnP device on the network
        private void DataReceive(Socket socket, byte[] theData)
        {
            //Response should begin with 'HTTP/1.1 200 OK'. If it does not, this response is not from a UPNP device
            String response = Encoding.ASCII.GetString(theData, 0, theData.Length);
            // Anything else is ignored, including NOTIFY announcements and our own M-SEARCH seen
            // on the group.
            if (response.Contains("HTTP/1.1 200 OK"))
            {
                
                //The location of the device description is given in the LOCATION header
                int index = response.ToLower().IndexOf("location:");
                myDebugger.PrintLine("DataReceive: " + response);
                if (-1 != index)
                {
                    // 9 is the length of "location:". The search runs on a lowercased copy of
                    // ASCII text, which has the same indexes, so the header matches in any case.
                    string url = response.Substring(index + 9).TrimStart();
                    myDebugger.PrintLine("location: " + url);
                    // Cuts the URL at the end of its header line. With no CRLF after it, the rest
                    // of the response is kept.
                    index = url.IndexOf("\r\n");
                    if (-1 != index)
                    {
                        url = url.Substring(0, index).Trim();
                    }

                    //Location contains url where full description of the UPNP object can be found
                    if (url.Length > 7)
                    {
                        string ip = url.Substring(7);
                        // A LOCATION URL without an explicit port is not followed.
                        if (-1 != ip.IndexOf(":"))
                        {
                            //The server is where we'll send messages to - so grab the IP of the response
                            ip = ip.Substring(0, ip.IndexOf(":"));

                            string description = null;
                            // The GET runs synchronously inside the receive handler. If it throws,
                            // description stays null and the response is dropped.
                            try
                            {
                                //Request the xml document that provides the output
                                description = httpFetch.GetRequest(url, null);
                            }
                            catch
                            {
                                myDebugger.PrintLine("Unable to GET uPnP device at location: {0}", url);
                            }

                            //If no response is returned it is not a UPnP device
                            if (null != description)
                            {
                                myDebugger.PrintLine("Returning: " + ip);
                                UpnpDevice result = null;
                                try
                                {
                                    //Extract the DeviceDescription using an xml parser
                                    Element dd = Element.Parse(description);
                                    Element e = dd.GetElement("device");
                                    result = new UpnpDevice();
                                    result.DeviceType = e.GetElement("deviceType").GetValueAsString();
                                    result.FriendlyName = e.GetElement("friendlyName").GetValueAsString();
                                    result.Manufacturer = e.GetElement("manufacturer").GetValueAsString();
                                    result.ManufacturerUrl = e.GetElement("manufacturerURL").GetValueAsString();
                                    result.ModelDescription = e.GetElement("modelDescription").GetValueAsString();
                                    result.ModelName = e.GetElement("modelName").GetValueAsString();
                                    result.ModelNumber = e.GetElement("modelNumber").GetValueAsString();
                                    result.SerialNumber = e.GetElement("serialNumber").GetValueAsString();
                                    result.Udn = e.GetElement("UDN").GetValueAsString();
                                    result.Ip = ip;
                                    myDebugger.PrintLine("Found " + result.Manufacturer + " " + result.ModelName);
                                }
                                catch
                                {
                                    // no reaction.
                                }

                                if (null != result)
                                {
                                    // No duplicate check is made, so a device answering each
                                    // repeated search is raised each time, on whatever thread
                                    // delivers DataRX.
                                    RaiseDiscovery(result);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    #endregion [Upnp Discovery]
}

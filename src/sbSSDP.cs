/*
 * Sends SSDP M-SEARCH requests by UDP multicast from one local IPv4 address and raises
 * OnSearchReply with each received datagram parsed as an HTTPMessage. Start must come first: it
 * creates the socket, joins the multicast group and begins an asynchronous receive. That receive's
 * static callback re-arms itself after each datagram until Close sets the shutdown flag, drops the
 * membership and closes the socket. Replies are raised on the socket's callback thread, not the
 * caller's.
 */
using System;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using Intel.UPNP;

namespace sbPopper
{
    internal class sbSSDP
    {
        /// <summary>
        /// The SSDP multicast group; searches are sent to it on port 1900.
        /// </summary>
        public static System.Net.IPAddress UPnPMulticastChannel_IPV4 = IPAddress.Parse("239.255.255.250");

        public event OnSearchReplyDelegate OnSearchReply;
        System.Net.Sockets.Socket sendSocket;
        System.Net.IPAddress localAddress;
        System.Net.IPEndPoint remoteEndPoint;
        bool shutdown = false;

        public sbSSDP(System.Net.IPAddress local)
        {
            localAddress = local;
        }

        public delegate void OnSearchReplyDelegate(sbSSDP sender, HTTPMessage msg);

        public void Start()
        {
            try
            {
                // IPv4 only
                remoteEndPoint = new System.Net.IPEndPoint(UPnPMulticastChannel_IPV4, 1900);
                sendSocket = new System.Net.Sockets.Socket(remoteEndPoint.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                sendSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, 1);
                // Port 0 lets the system pick a free port. SSDP devices answer an M-SEARCH by
                // unicast to the sender's address and port, so this same socket receives the
                // replies.
                sendSocket.Bind(new System.Net.IPEndPoint(localAddress, 0));

                MulticastOption mcastOption = new MulticastOption(sbSSDP.UPnPMulticastChannel_IPV4, localAddress);
                // Multicast packets may cross at most 4 routers, and loopback lets the local host
                // see them too.
                sendSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.MulticastTimeToLive, 4);
                sendSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.MulticastLoopback, 1);
        
                // Join IGMP Group
                sendSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.AddMembership, mcastOption);
                Trace.TraceInformation("sbUPNP - Start - AddMembership");

                // Wait for multicast responses
                StateObject so = new StateObject();
                AsyncCallback recv = new AsyncCallback(ReceiveCallback);
                so.me = this;
                sendSocket.BeginReceive(so.receiveBuffer, 0, StateObject.receiveBufferSize, SocketFlags.None, recv, so);
            }
            catch( Exception e )
            {
                // A failure is only traced: no receive is then pending and the caller is not told.
                Trace.TraceError(e.ToString());
            }
        }

        public void Close()
        {
            // Ignore dead threads
            shutdown = true;

            MulticastOption mcastOption = new MulticastOption(sbSSDP.UPnPMulticastChannel_IPV4, localAddress);
            sendSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.DropMembership, mcastOption);
            Trace.TraceInformation("sbUPNP - Close - DropMembership");
            sendSocket.Close();
        }

        /// <summary>
        /// Carries the instance into the static callback together with one 10240-byte buffer that
        /// every receive reuses.
        /// </summary>
        class StateObject
        {
            public const int receiveBufferSize = 10240;

            public sbSSDP me;
            public byte[] receiveBuffer = new byte[receiveBufferSize];
        }

        private static void ReceiveCallback(IAsyncResult ar)
        {
            int returnData = 0;
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject so = (StateObject)ar.AsyncState;
            sbSSDP p = so.me;

            Trace.TraceInformation("sbUPNP - ReceiveCallback - Start");

            // Ignore dead threads
            if (p.shutdown)
            {
                return;
            }

            try
            {
                returnData = p.sendSocket.EndReceive(ar);

                // An empty datagram carries no message and is skipped.
                if (returnData > 0)
                {
                    HTTPMessage msg = HTTPMessage.ParseByteArray(so.receiveBuffer, 0, returnData);

                    if (p.OnSearchReply != null)
                    {
                        p.OnSearchReply(p, msg);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed receive, message or handler is only traced; the loop goes on.
                Trace.TraceError(e.ToString());
            }

            // Start listening again
            AsyncCallback recv = new AsyncCallback(sbSSDP.ReceiveCallback);
            p.sendSocket.BeginReceive(so.receiveBuffer, 0, StateObject.receiveBufferSize, SocketFlags.None, recv, so);

            Trace.TraceInformation("sbUPNP - ReceiveCallback - End");
        }

        /// <summary>
        /// Builds an M-SEARCH for the given target with MX 5, which lets devices spread their
        /// replies over up to 5 seconds, and sends it to the group. Replies come back through
        /// ReceiveCallback, so Start must have run.
        /// </summary>
        public void Search(string SearchTarget)
        {
            HTTPMessage HTTPM = new HTTPMessage();
            HTTPM.Directive = "M-SEARCH";
            HTTPM.DirectiveObj = "*";
            HTTPM.AddTag("HOST", "239.255.255.250:1900");
            HTTPM.AddTag("MAN", "\"ssdp:discover\"");
            HTTPM.AddTag("ST", SearchTarget);
            HTTPM.AddTag("MX", "5");

            // Send packet
            sendSocket.SendTo(HTTPM.RawPacket, remoteEndPoint);
            Trace.TraceInformation("sbUPNP - Search");
        }
    }
}

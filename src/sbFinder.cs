/*
 * Finds UPnP media renderers on the local IPv4 networks. Start creates one sbSSDP for each
 * non-loopback IPv4 address, subscribes to its replies and then asks every searcher to search;
 * Reset repeats that search. Each reply's LOCATION is fetched as a device description, and its
 * friendlyName is raised through OnFoundSoundBridge together with that URL. Term closes every
 * searcher and empties the list. Failures in searching, closing or fetching are traced and
 * skipped, so one bad interface or device does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using System.Xml.XPath;
using Intel.UPNP;

namespace sbPopper
{
    /// <summary>
    /// Searches every local IPv4 address for players by SSDP, one sbSSDP each, and names each
    /// reply from the device description at its LOCATION.
    /// </summary>
    class sbFinder
    {
        /// <summary>
        /// Raised with the description's friendlyName and the LOCATION URL it came from. Every
        /// reply raises it, so a player that answers twice is reported twice.
        /// </summary>
        public delegate void OnFoundSoundBridgeDelegate(object sender, string strFriendlyName, string strLocationURL);
        public event OnFoundSoundBridgeDelegate OnFoundSoundBridge;

        /// <summary>
        /// Filled by Start and emptied by Term; Reset searches only through what is listed here.
        /// </summary>
        List<sbSSDP> mSSDPList = new List<sbSSDP>();

        public void Start()
        {
            // Interfaces are not filtered on OperationalStatus or SupportsMulticast: under Mono a
            // working interface reads Unknown and false.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 and loopback addresses get no searcher, so a host with only those finds
                    // nothing.
                    if ((ua.Address.AddressFamily == AddressFamily.InterNetwork) && !IPAddress.IsLoopback(ua.Address))
                    {
                        sbSSDP ssdp = new sbSSDP(ua.Address);
                        // The handler is attached before Start, so no reply can arrive unheard.
                        ssdp.OnSearchReply += new sbSSDP.OnSearchReplyDelegate(OnSearchReply);
                        ssdp.Start();
                        mSSDPList.Add(ssdp);
                    }
                }
            }
            // The first search runs only after all searchers exist, so every address is searched
            // at once.
            Reset();
        }

        /// <summary>
        /// Searches again on every address, so a player that came up later answers.
        /// </summary>
        public void Reset()
        {
            foreach (sbSSDP ssdp in mSSDPList)
            {
                try
                {
                    ssdp.Search("urn:schemas-upnp-org:device:MediaRenderer:1");
                }
                catch (Exception e)
                {
                    Trace.TraceError("sbFinder - Search - " + e.ToString());
                }
            }
        }

        public void Term()
        {
            foreach (sbSSDP ssdp in mSSDPList)
            {
                try
                {
                    ssdp.Close();
                }
                catch (Exception e)
                {
                    Trace.TraceError("sbFinder - Close - " + e.ToString());
                }
            }
            mSSDPList.Clear();
        }

        void OnSearchReply(sbSSDP sender, HTTPMessage msg)
        {
            // A reply without LOCATION cannot be named, so it is dropped without a trace.
            string strLocationURL = msg.GetTag("LOCATION");
            if (string.IsNullOrEmpty(strLocationURL))
            {
                return;
            }

            try
            {
                // The description is fetched synchronously inside the reply handler.
                using (WebResponse response = WebRequest.Create(strLocationURL).GetResponse())
                {
                    XPathNavigator nav = new XPathDocument(response.GetResponseStream()).CreateNavigator();
                    XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
                    // The description uses a default namespace, so the XPath needs a prefix bound
                    // to it; without one the path would match nothing.
                    ns.AddNamespace("d", "urn:schemas-upnp-org:device-1-0");
                    XPathNavigator name = nav.SelectSingleNode("/d:root/d:device/d:friendlyName", ns);
                    // A description without friendlyName, or no subscriber, raises nothing.
                    if ((name != null) && (OnFoundSoundBridge != null))
                    {
                        OnFoundSoundBridge(this, name.Value, strLocationURL);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("sbFinder - " + strLocationURL + " - " + e.ToString());
            }
        }
    }
}

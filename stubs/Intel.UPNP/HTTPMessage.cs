// Stand-in for Intel.UPNP.HTTPMessage, the HTTP message class of Intel's UPnP stack, which no
// package registry serves. Only what sbPopper calls: building an SSDP request and parsing a
// reply's directive and header tags.
using System;
using System.Collections.Generic;
using System.Text;

namespace Intel.UPNP
{
    public class HTTPMessage
    {
        private List<KeyValuePair<string, string>> mTags = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Request method, such as M-SEARCH; for a reply, the HTTP version, such as HTTP/1.1.
        /// </summary>
        public string Directive = string.Empty;

        /// <summary>
        /// Request target, such as *; for a reply, the status code and reason, such as 200 OK.
        /// </summary>
        public string DirectiveObj = string.Empty;

        public void AddTag(string TagName, string TagData)
        {
            mTags.Add(new KeyValuePair<string, string>(TagName, TagData));
        }

        /// <summary>
        /// The value of the first tag of that name, compared without case; null if there is none.
        /// </summary>
        public string GetTag(string TagName)
        {
            foreach (KeyValuePair<string, string> tag in mTags)
            {
                if (string.Equals(tag.Key, TagName, StringComparison.OrdinalIgnoreCase))
                {
                    return tag.Value;
                }
            }
            return null;
        }

        public byte[] RawPacket
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Directive + " " + DirectiveObj + " HTTP/1.1\r\n");
                foreach (KeyValuePair<string, string> tag in mTags)
                {
                    sb.Append(tag.Key + ": " + tag.Value + "\r\n");
                }
                sb.Append("\r\n");
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }

        public static HTTPMessage ParseByteArray(byte[] buffer, int indx, int count)
        {
            HTTPMessage msg = new HTTPMessage();
            string[] lines = Encoding.UTF8.GetString(buffer, indx, count).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

            // "M-SEARCH * HTTP/1.1" or "HTTP/1.1 200 OK": the first word is the directive.
            msg.Directive = lines[0].Split(' ')[0];

            for (int i = 1; i < lines.Length && lines[i].Length > 0; ++i)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    msg.AddTag(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
                }
            }
            return msg;
        }
    }
}

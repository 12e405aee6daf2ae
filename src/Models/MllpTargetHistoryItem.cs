/*
 * A previously used target host and port. It builds a host:port display text that also serves as
 * ToString, and can be copied.
 */
namespace HL7MllpTool.Models
{
    /// <summary>
    /// Host und Port eines bereits verwendeten Ziels.
    /// </summary>
    public class MllpTargetHistoryItem
    {
        public string Host { get; set; } = string.Empty;

        public int Port { get; set; }

        public string DisplayText
        {
            get
            {
                string host = (Host ?? string.Empty).Trim();
                // A host containing a colon is wrapped in brackets unless it already starts with
                // "[" and ends with "]", keeping an IPv6 address apart from the port. With port
                // 2575, "::1" gives "[::1]:2575", "[::1]" stays as is, and "localhost" gives
                // "localhost:2575".
                if (host.IndexOf(':') >= 0 && (!host.StartsWith("[", System.StringComparison.Ordinal) || !host.EndsWith("]", System.StringComparison.Ordinal)))
                {
                    host = "[" + host + "]";
                }
                return host + ":" + Port.ToString();
            }
        }

        public MllpTargetHistoryItem Clone()
        {
            return new MllpTargetHistoryItem { Host = Host, Port = Port };
        }

        public override string ToString() => DisplayText;
    }
}

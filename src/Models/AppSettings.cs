/*
 * Plain settings object with public setters and a parameterless constructor, the shape
 * XmlSerializer needs; every property starts at its default, so elements missing from a stored
 * file keep those values.
 */
using System.Collections.Generic;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// Stored user settings of the sender, listener, proxy and analyzer.
    /// </summary>
    public class AppSettings
    {
        public string SenderHost { get; set; } = "localhost";

        public int SenderPort { get; set; } = 2575;

        public int SenderTimeoutSeconds { get; set; } = 10;

        public string SenderEncoding { get; set; } = "UTF-8";

        public List<MllpTargetHistoryItem> RecentSenderTargets { get; set; } = new();

        public int ListenerPort { get; set; } = 2575;

        public string ListenerEncoding { get; set; } = "UTF-8";

        public bool AutoAck { get; set; } = true;

        public string AckCode { get; set; } = "AA";

        /// <summary>
        /// 0 sends the automatic ACK without delay.
        /// </summary>
        public int AutomaticAckDelayMilliseconds { get; set; }

        public int ManualAckTimeoutSeconds { get; set; } = 300;

        public List<AckRule> AckRules { get; set; } = new();

        /// <summary>
        /// The proxy defaults listen on 2576 and forward to 2575, the listener's default port, so
        /// both can run on one machine.
        /// </summary>
        public int ProxyListenPort { get; set; } = 2576;

        public string ProxyTargetHost { get; set; } = "localhost";

        public int ProxyTargetPort { get; set; } = 2575;

        public int ProxyTimeoutSeconds { get; set; } = 10;

        public string ProxyEncoding { get; set; } = "UTF-8";

        public string SelectedValidationProfileId { get; set; } = string.Empty;
    }
}

/*
 * One logged payload passing through the proxy: direction, both endpoints, session, message type,
 * control ID, size, payload text, frame hex, round trip and status. The *Text properties format
 * values for display.
 */
using System;

namespace HL7MllpTool.Models
{
    public class ProxyPayloadEntry
    {
        /// <summary>
        /// Set to local time when the entry is created, unless overwritten.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// 24-hour time with milliseconds, for example "14:03:07.045".
        /// </summary>
        public string TimestampText => Timestamp.ToString("HH:mm:ss.fff");

        public string Direction { get; set; } = string.Empty;

        public string ClientEndpoint { get; set; } = string.Empty;

        public string TargetEndpoint { get; set; } = string.Empty;

        public Guid SessionId { get; set; }

        /// <summary>
        /// An empty GUID shows nothing; otherwise this is the first 8 of the 32 hex digits, as a
        /// short session label.
        /// </summary>
        public string SessionText => SessionId == Guid.Empty ? string.Empty : SessionId.ToString("N").Substring(0, 8);

        public string MessageType { get; set; } = string.Empty;

        public string ControlId { get; set; } = string.Empty;

        public int ByteCount { get; set; }

        public string Payload { get; set; } = string.Empty;

        public string FrameHex { get; set; } = string.Empty;

        public long? RoundtripMilliseconds { get; set; }

        /// <summary>
        /// Null shows nothing; 250 shows "250 ms".
        /// </summary>
        public string RoundtripText => RoundtripMilliseconds.HasValue ? RoundtripMilliseconds.Value.ToString() + " ms" : string.Empty;

        public string Status { get; set; } = string.Empty;
    }
}

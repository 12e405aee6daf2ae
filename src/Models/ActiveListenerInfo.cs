using System;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// A running listener as shown in the active-listener grid.
    /// </summary>
    public class ActiveListenerInfo
    {
        public Guid Id { get; set; }

        public int Port { get; set; }

        public string EncodingName { get; set; } = string.Empty;

        public DateTime StartedAt { get; set; }

        public string Status { get; set; } = string.Empty;
    }
}

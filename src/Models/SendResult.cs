/*
 * The result of one send: the acknowledgement text and the measured round-trip time.
 */
using System;

namespace HL7MllpTool.Models
{
    public class SendResult
    {
        public string Acknowledgement { get; set; }

        public TimeSpan RoundtripTime { get; set; }
    }
}

/*
 * Holds header values of one HL7 message as strings: separators, the sending and receiving
 * application and facility, timestamp, message type, trigger event, control ID, processing ID and
 * version. The properties have no initializers, so each is null until set.
 */
using System;

namespace HL7MllpTool.Models
{
    public class Hl7MessageInfo
    {
        public string FieldSeparator { get; set; }

        public string EncodingCharacters { get; set; }

        public string SendingApplication { get; set; }

        public string SendingFacility { get; set; }

        public string ReceivingApplication { get; set; }

        public string ReceivingFacility { get; set; }

        public string MessageTimestamp { get; set; }

        public string MessageType { get; set; }

        public string TriggerEvent { get; set; }

        public string MessageControlId { get; set; }

        public string ProcessingId { get; set; }

        public string Version { get; set; }
    }
}

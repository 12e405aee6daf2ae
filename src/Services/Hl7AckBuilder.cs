/*
 * Builds an ACK reply for an inbound HL7 message. It parses the inbound MSH with Hl7Parser, reuses
 * its separators and identifiers, and returns a two-segment MSH/MSA message. Each segment ends
 * with a carriage return.
 */
using System;
using System.Globalization;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services
{
    /// <summary>
    /// Baut minimale, strukturierte HL7-2.x-ACK-Nachrichten anhand einer MSH-Vorlage.
    /// Unterstuetzt beliebige Feld-/Komponenten-/Wiederholungs-/Escape-Zeichen, da diese direkt aus
    /// dem eingehenden MSH uebernommen werden - feste Zeichen wie '|' oder '^' waeren hier falsch.
    /// </summary>
    public static class Hl7AckBuilder
    {
        /// <summary>
        /// Erstellt eine ACK-Nachricht. MSA-1 enthält den übergebenen Bestätigungscode.
        /// </summary>
        public static string Build(string inboundMessage, string acknowledgementCode, string text = null)
        {
            var info = Hl7Parser.ParseMessageInfo(inboundMessage);
            // Defaults apply when the inbound MSH gives no separators: '|' for fields and "^~\&"
            // for encoding characters.
            var fs = string.IsNullOrEmpty(info.FieldSeparator) ? "|" : info.FieldSeparator;
            var enc = string.IsNullOrEmpty(info.EncodingCharacters) ? "^~\\&" : info.EncodingCharacters;
            // The component separator is the first encoding character. For "^~\&" it is "^".
            var componentSeparator = enc.Substring(0, 1);

            // With trigger event "A01" and separator "^", the message type becomes "ACK^A01".
            // Without a trigger event it is just "ACK".
            var messageType = string.IsNullOrEmpty(info.TriggerEvent)
                ? "ACK"
                : "ACK" + componentSeparator + info.TriggerEvent;

            // Each call creates a new control ID: "ACK-" followed by the first 12 hex digits of a
            // new GUID in uppercase.
            var controlId = "ACK-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var safeText = SanitizeText(text, fs);

            // Joining with fs after "MSH" makes the separator itself serve as MSH-1. Sender and
            // receiver are swapped so the ACK goes back to the original sender. The empty entry is
            // the Security field.
            var msh = string.Join(fs, new[]
            {
                "MSH",
                enc,
                info.ReceivingApplication ?? string.Empty,
                info.ReceivingFacility ?? string.Empty,
                info.SendingApplication ?? string.Empty,
                info.SendingFacility ?? string.Empty,
                timestamp,
                string.Empty,
                messageType,
                controlId,
                string.IsNullOrEmpty(info.ProcessingId) ? "P" : info.ProcessingId,
                string.IsNullOrEmpty(info.Version) ? "2.5" : info.Version
            });

            // MSA-2 echoes the inbound control ID so the sender can match this ACK to its message.
            var msa = "MSA" + fs + acknowledgementCode + fs + (info.MessageControlId ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(safeText))
                msa = msa + fs + safeText;

            return msh + "\r" + msa + "\r";
        }

        private static string SanitizeText(string text, string fieldSeparator)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Line breaks would start new segments, and the field separator would split the text
            // into extra fields, so both are replaced with spaces.
            var sanitized = text.Replace("\r", " ").Replace("\n", " ");
            if (!string.IsNullOrEmpty(fieldSeparator))
                sanitized = sanitized.Replace(fieldSeparator, " ");
            return sanitized.Trim();
        }
    }
}

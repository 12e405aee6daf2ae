/*
 * Holds built-in lookup tables of HL7 2.x segment names and field definitions. Field definitions
 * carry a display name, a data type and optional component names. The three public lookups never
 * return null. Unknown segments, fields or components fall back to generic labels such as
 * "Segment", "Feld n" or "Komponente n", so callers can label any position in any message.
 */
using System;
using System.Collections.Generic;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services
{
    /// <summary>
    /// Eingebettete Feld- und Segment-Strukturdefinitionen für MSH, EVN, PID, PV1, NK1,
    /// ORC, OBR, OBX, DG1, AL1, MSA, ERR und NTE (HL7 2.x).
    /// Bezeichnungen entsprechen der jeweiligen Norm-Definition.
    /// </summary>
    public static class Hl7Definitions
    {
        /// <summary>
        /// Display names keyed by segment code. The comparer is case-insensitive, so "pid" and
        /// "PID" find the same entry. Segments not listed here get the generic name from
        /// GetSegmentName.
        /// </summary>
        private static readonly Dictionary<string, string> SegmentNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "MSH", "Message Header" },
            { "EVN", "Event Type" },
            { "PID", "Patient Identification" },
            { "PD1", "Patient Additional Demographic" },
            { "PV1", "Patient Visit" },
            { "PV2", "Patient Visit - Additional Information" },
            { "NK1", "Next of Kin / Associated Parties" },
            { "AL1", "Patient Allergy Information" },
            { "DG1", "Diagnosis" },
            { "ORC", "Common Order" },
            { "OBR", "Observation Request" },
            { "OBX", "Observation / Result" },
            { "NTE", "Notes and Comments" },
            { "MSA", "Message Acknowledgment" },
            { "ERR", "Error" },
            { "SFT", "Software Segment" },
            { "DB1", "Disability" },
            { "SCH", "Scheduling Activity Information" },
            { "AIP", "Appointment Information - Personnel Resource" },
            { "AIL", "Appointment Information - Location Resource" },
            { "AIG", "Appointment Information - General Resource" },
            { "AIS", "Appointment Information - Service" },
            { "IN1", "Insurance" },
            { "IN2", "Insurance Additional Information" }
        };

        /// <summary>
        /// Keyed as segment code, hyphen and field number, for example "PID-5". The key is
        /// case-insensitive. Component names are positional: the first name after the data type is
        /// component 1. Field numbers left out, such as MSH-20 or PID-27, fall back to the generic
        /// definition in GetFieldDefinition. Entries that list only a data type have no component
        /// names, so every component of those fields gets a numbered label.
        /// </summary>
        private static readonly Dictionary<string, Hl7FieldDefinition> Fields = new Dictionary<string, Hl7FieldDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            // MSH
            { "MSH-1", F("Field Separator", "ST") },
            { "MSH-2", F("Encoding Characters", "ST") },
            { "MSH-3", F("Sending Application", "HD", "Namespace ID", "Universal ID", "Universal ID Type") },
            { "MSH-4", F("Sending Facility", "HD", "Namespace ID", "Universal ID", "Universal ID Type") },
            { "MSH-5", F("Receiving Application", "HD", "Namespace ID", "Universal ID", "Universal ID Type") },
            { "MSH-6", F("Receiving Facility", "HD", "Namespace ID", "Universal ID", "Universal ID Type") },
            { "MSH-7", F("Date/Time of Message", "DTM") },
            { "MSH-8", F("Security", "ST") },
            { "MSH-9", F("Message Type", "MSG", "Message Code", "Trigger Event", "Message Structure") },
            { "MSH-10", F("Message Control ID", "ST") },
            { "MSH-11", F("Processing ID", "PT", "Processing ID", "Processing Mode") },
            { "MSH-12", F("Version ID", "VID", "Version ID", "Internationalization Code", "International Version ID") },
            { "MSH-13", F("Sequence Number", "NM") },
            { "MSH-14", F("Continuation Pointer", "ST") },
            { "MSH-15", F("Accept Acknowledgment Type", "ID") },
            { "MSH-16", F("Application Acknowledgment Type", "ID") },
            { "MSH-17", F("Country Code", "ID") },
            { "MSH-18", F("Character Set", "ID") },
            { "MSH-19", F("Principal Language Of Message", "CWE") },
            { "MSH-21", F("Message Profile Identifier", "EI", "Entity Identifier", "Namespace ID", "Universal ID", "Universal ID Type") },

            // EVN
            { "EVN-1", F("Event Type Code", "ID") },
            { "EVN-2", F("Recorded Date/Time", "DTM") },
            { "EVN-3", F("Date/Time Planned Event", "DTM") },
            { "EVN-4", F("Event Reason Code", "IS") },
            { "EVN-5", F("Operator ID", "XCN") },
            { "EVN-6", F("Event Occurred", "DTM") },

            // PID
            { "PID-1", F("Set ID - PID", "SI") },
            { "PID-2", F("Patient ID", "CX", "ID Number", "Check Digit", "Check Digit Scheme", "Assigning Authority", "Identifier Type Code", "Assigning Facility") },
            { "PID-3", F("Patient Identifier List", "CX", "ID Number", "Check Digit", "Check Digit Scheme", "Assigning Authority", "Identifier Type Code", "Assigning Facility") },
            { "PID-4", F("Alternate Patient ID - PID", "CX", "ID Number", "Check Digit", "Check Digit Scheme", "Assigning Authority", "Identifier Type Code", "Assigning Facility") },
            { "PID-5", F("Patient Name", "XPN", "Family Name", "Given Name", "Second and Further Given Names", "Suffix", "Prefix", "Degree", "Name Type Code") },
            { "PID-6", F("Mother's Maiden Name", "XPN", "Family Name", "Given Name", "Second and Further Given Names", "Suffix", "Prefix", "Degree", "Name Type Code") },
            { "PID-7", F("Date/Time of Birth", "DTM") },
            { "PID-8", F("Administrative Sex", "IS") },
            { "PID-9", F("Patient Alias", "XPN", "Family Name", "Given Name", "Second and Further Given Names", "Suffix", "Prefix", "Degree", "Name Type Code") },
            { "PID-10", F("Race", "CWE") },
            { "PID-11", F("Patient Address", "XAD", "Street Address", "Other Designation", "City", "State or Province", "Zip or Postal Code", "Country", "Address Type") },
            { "PID-12", F("County Code", "IS") },
            { "PID-13", F("Phone Number - Home", "XTN") },
            { "PID-14", F("Phone Number - Business", "XTN") },
            { "PID-15", F("Primary Language", "CWE") },
            { "PID-16", F("Marital Status", "CWE") },
            { "PID-17", F("Religion", "CWE") },
            { "PID-18", F("Patient Account Number", "CX") },
            { "PID-19", F("SSN Number - Patient", "ST") },
            { "PID-20", F("Driver's License Number - Patient", "DLN") },
            { "PID-21", F("Mother's Identifier", "CX") },
            { "PID-22", F("Ethnic Group", "CWE") },
            { "PID-23", F("Birth Place", "ST") },
            { "PID-24", F("Multiple Birth Indicator", "ID") },
            { "PID-25", F("Birth Order", "NM") },
            { "PID-26", F("Citizenship", "CWE") },
            { "PID-29", F("Patient Death Date and Time", "DTM") },
            { "PID-30", F("Patient Death Indicator", "ID") },

            // PV1
            { "PV1-1", F("Set ID - PV1", "SI") },
            { "PV1-2", F("Patient Class", "IS") },
            { "PV1-3", F("Assigned Patient Location", "PL", "Point of Care", "Room", "Bed", "Facility", "Location Status", "Person Location Type", "Building", "Floor") },
            { "PV1-4", F("Admission Type", "IS") },
            { "PV1-5", F("Preadmit Number", "CX") },
            { "PV1-6", F("Prior Patient Location", "PL") },
            { "PV1-7", F("Attending Doctor", "XCN") },
            { "PV1-8", F("Referring Doctor", "XCN") },
            { "PV1-9", F("Consulting Doctor", "XCN") },
            { "PV1-10", F("Hospital Service", "IS") },
            { "PV1-14", F("Admit Source", "IS") },
            { "PV1-18", F("Patient Type", "IS") },
            { "PV1-19", F("Visit Number", "CX") },
            { "PV1-36", F("Discharge Disposition", "IS") },
            { "PV1-44", F("Admit Date/Time", "DTM") },
            { "PV1-45", F("Discharge Date/Time", "DTM") },

            // NK1
            { "NK1-1", F("Set ID - NK1", "SI") },
            { "NK1-2", F("Name", "XPN", "Family Name", "Given Name", "Second and Further Given Names", "Suffix", "Prefix", "Degree", "Name Type Code") },
            { "NK1-3", F("Relationship", "CWE") },
            { "NK1-4", F("Address", "XAD") },
            { "NK1-5", F("Phone Number", "XTN") },

            // ORC
            { "ORC-1", F("Order Control", "ID") },
            { "ORC-2", F("Placer Order Number", "EI") },
            { "ORC-3", F("Filler Order Number", "EI") },
            { "ORC-5", F("Order Status", "ID") },
            { "ORC-9", F("Date/Time of Transaction", "DTM") },
            { "ORC-12", F("Ordering Provider", "XCN") },

            // OBR
            { "OBR-1", F("Set ID - OBR", "SI") },
            { "OBR-2", F("Placer Order Number", "EI") },
            { "OBR-3", F("Filler Order Number", "EI") },
            { "OBR-4", F("Universal Service Identifier", "CWE", "Identifier", "Text", "Name of Coding System", "Alternate Identifier", "Alternate Text", "Name of Alternate Coding System") },
            { "OBR-7", F("Observation Date/Time", "DTM") },
            { "OBR-14", F("Specimen Received Date/Time", "DTM") },
            { "OBR-16", F("Ordering Provider", "XCN") },
            { "OBR-22", F("Results Rpt/Status Chng - Date/Time", "DTM") },
            { "OBR-25", F("Result Status", "ID") },

            // OBX
            { "OBX-1", F("Set ID - OBX", "SI") },
            { "OBX-2", F("Value Type", "ID") },
            { "OBX-3", F("Observation Identifier", "CWE", "Identifier", "Text", "Name of Coding System", "Alternate Identifier", "Alternate Text", "Name of Alternate Coding System") },
            { "OBX-4", F("Observation Sub-ID", "ST") },
            { "OBX-5", F("Observation Value", "varies") },
            { "OBX-6", F("Units", "CWE", "Identifier", "Text", "Name of Coding System") },
            { "OBX-7", F("References Range", "ST") },
            { "OBX-8", F("Abnormal Flags", "CWE") },
            { "OBX-11", F("Observation Result Status", "ID") },
            { "OBX-14", F("Date/Time of the Observation", "DTM") },
            { "OBX-16", F("Responsible Observer", "XCN") },

            // DG1
            { "DG1-1", F("Set ID - DG1", "SI") },
            { "DG1-3", F("Diagnosis Code - DG1", "CWE") },
            { "DG1-4", F("Diagnosis Description", "ST") },
            { "DG1-5", F("Diagnosis Date/Time", "DTM") },
            { "DG1-6", F("Diagnosis Type", "IS") },

            // AL1
            { "AL1-1", F("Set ID - AL1", "SI") },
            { "AL1-2", F("Allergen Type Code", "CWE") },
            { "AL1-3", F("Allergen Code/Mnemonic/Description", "CWE") },
            { "AL1-4", F("Allergy Severity Code", "CWE") },
            { "AL1-5", F("Allergy Reaction Code", "ST") },

            // MSA
            { "MSA-1", F("Acknowledgment Code", "ID") },
            { "MSA-2", F("Message Control ID", "ST") },
            { "MSA-3", F("Text Message", "ST") },

            // ERR
            { "ERR-1", F("Error Code and Location", "ELD") },
            { "ERR-2", F("Error Location", "ERL") },
            { "ERR-3", F("HL7 Error Code", "CWE") },

            // NTE
            { "NTE-1", F("Set ID - NTE", "SI") },
            { "NTE-2", F("Source of Comment", "ID") },
            { "NTE-3", F("Comment", "FT") }
        };

        /// <summary>
        /// Returns the display name for a segment code, or the fixed word "Segment" when the code
        /// is unknown.
        /// </summary>
        public static string GetSegmentName(string segment)
        {
            // Declared separately because TryGetValue writes to it through an out parameter.
            string name;
            // Null is replaced with an empty string because Dictionary lookups throw on a null
            // key. No entry has an empty key, so null ends in the fallback.
            if (!SegmentNames.TryGetValue(segment ?? string.Empty, out name))
                return "Segment";
            // Reached only when the lookup succeeded, so name holds a table value.
            return name;
        }

        /// <summary>
        /// Looks up a field's definition. Unknown segment and field combinations get a generic
        /// definition, never null.
        /// </summary>
        public static Hl7FieldDefinition GetFieldDefinition(string segment, int fieldNumber)
        {
            // For ("pid", 5) the key is "PID-5". Uppercasing is an extra step on top of the
            // case-insensitive comparer. A null segment gives a key such as "-5", which never
            // matches.
            string key = (segment ?? string.Empty).ToUpperInvariant() + "-" + fieldNumber;
            Hl7FieldDefinition def;
            // A hit returns the shared instance stored in the table.
            if (Fields.TryGetValue(key, out def))
                return def;
            // On a miss, a new definition is built on each call with the German label "Feld" plus
            // the number, an empty data type and no component names. For ("ZZ1", 3) the name is
            // "Feld 3".
            return new Hl7FieldDefinition("Feld " + fieldNumber, string.Empty, new string[] { });
        }

        /// <summary>
        /// Component numbers are 1-based, following HL7 numbering. The result is always a non-empty
        /// label.
        /// </summary>
        public static string GetComponentName(string segment, int fieldNumber, int componentNumber)
        {
            // Goes through GetFieldDefinition, so unknown fields arrive here with an empty
            // component list and always use the numbered fallback.
            var definition = GetFieldDefinition(segment, fieldNumber);
            // Converts the 1-based component number to a 0-based array index.
            int index = componentNumber - 1;
            // Three cases fall back to a numbered label: a component number of 0 or less, a number
            // past the listed names, and a blank entry. For example, ("PID", 7, 1) gives
            // "Komponente 1" because PID-7 lists no components.
            if (index < 0 || index >= definition.ComponentNames.Length || string.IsNullOrWhiteSpace(definition.ComponentNames[index]))
                return "Komponente " + componentNumber;
            // For ("PID", 5, 2), index 1 selects "Given Name".
            return definition.ComponentNames[index];
        }

        /// <summary>
        /// Short helper that keeps the table entries on one line each.
        /// </summary>
        private static Hl7FieldDefinition F(string name, string dataType, params string[] components)
        {
            // The params array is empty, not null, when a call passes only a name and a data type.
            // The Length check in GetComponentName relies on that when it reads ComponentNames.
            return new Hl7FieldDefinition(name, dataType, components);
        }
    }
}

/*
 * A named, editable validation profile. Version and message type patterns default to "*", and two
 * flags control segment order and unknown segments. Segment and field rules sit in observable
 * collections, so bound lists update when rules are added or removed. Clone builds an independent
 * copy with its own Id.
 */
using System;
using System.Collections.ObjectModel;

namespace HL7MllpTool.Models
{
    public sealed class Hl7ValidationProfile
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" form, 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Name { get; set; } = "Neues Profil";

        public string Description { get; set; } = string.Empty;

        public string Hl7VersionPattern { get; set; } = "*";

        public string MessageTypePattern { get; set; } = "*";

        public bool EnforceSegmentOrder { get; set; } = true;

        public bool AllowUnknownSegments { get; set; } = true;

        public ObservableCollection<Hl7SegmentRule> SegmentRules { get; set; } = new();

        public ObservableCollection<Hl7FieldRule> FieldRules { get; set; } = new();

        /// <summary>
        /// The collections have public setters and may be set to null, so the counts fall back to 0
        /// instead of throwing.
        /// </summary>
        public int SegmentRuleCount => SegmentRules?.Count ?? 0;

        public int FieldRuleCount => FieldRules?.Count ?? 0;

        public Hl7ValidationProfile Clone(string? newName = null)
        {
            // The copy always gets a new Id so it never shares identity with the source. A blank
            // newName turns "Labor" into "Labor (Kopie)".
            Hl7ValidationProfile profile = new()
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(newName) ? $"{Name} (Kopie)" : newName,
                Description = Description,
                Hl7VersionPattern = Hl7VersionPattern,
                MessageTypePattern = MessageTypePattern,
                EnforceSegmentOrder = EnforceSegmentOrder,
                AllowUnknownSegments = AllowUnknownSegments
            };

            // Each rule's own Clone is added rather than the rule itself, so the two profiles do
            // not share SegmentRule objects. A null collection copies as empty.
            foreach (Hl7SegmentRule rule in SegmentRules ?? new ObservableCollection<Hl7SegmentRule>())
                profile.SegmentRules.Add(rule.Clone());

            foreach (Hl7FieldRule rule in FieldRules ?? new ObservableCollection<Hl7FieldRule>())
                profile.FieldRules.Add(rule.Clone());

            return profile;
        }

        public override string ToString() => Name;
    }
}

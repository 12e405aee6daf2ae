/*
 * One message in the persistent history. Fixed details such as endpoint, encoding, type, control
 * ID and raw text are plain properties. Ack code, ack text, status and duration raise
 * PropertyChanged, so bound views update when these are filled in after the entry appears.
 * DisplayDuration is derived from the duration and left out of XML serialization.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// Beständiger Nachrichten- und Antwort-Verlauf.
    /// </summary>
    public class MessageHistoryEntry : INotifyPropertyChanged
    {
        private string? _ackCode;
        private string? _ackMessage;
        private string? _status;
        private double? _durationMilliseconds;

        /// <summary>
        /// A new GUID is assigned at construction; a loaded entry replaces it with its stored value
        /// when the setter is called.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid SourceMessageId { get; set; }

        public DateTime Timestamp { get; set; }

        public string? Direction { get; set; }

        public string? Endpoint { get; set; }

        public string? Host { get; set; }

        public int Port { get; set; }

        public int ListenerPort { get; set; }

        public string? EncodingName { get; set; }

        public string? MessageType { get; set; }

        public string? ControlId { get; set; }

        public string? RawMessage { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public string? AckCode
        {
            get => _ackCode;
            set
            {
                _ackCode = value;
                OnPropertyChanged();
            }
        }

        public string? AckMessage
        {
            get => _ackMessage;
            set
            {
                _ackMessage = value;
                OnPropertyChanged();
            }
        }

        public string? Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        public double? DurationMilliseconds
        {
            get => _durationMilliseconds;
            set
            {
                _durationMilliseconds = value;
                OnPropertyChanged();
                // DisplayDuration is computed from this value, so it is announced too; otherwise a
                // bound duration text would keep its old value.
                OnPropertyChanged(nameof(DisplayDuration));
            }
        }

        /// <summary>
        /// Rebuilt from DurationMilliseconds rather than stored. The "0" format rounds, so 12.6
        /// becomes "13 ms", and null gives an empty string.
        /// </summary>
        [XmlIgnore]
        public string DisplayDuration =>
            DurationMilliseconds.HasValue ? $"{DurationMilliseconds.Value:0} ms" : string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so a plain call inside AckCode
        /// raises "AckCode".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null!)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * One message taken in by a listener: sender endpoint, listener port, encoding, decoded text, raw
 * frame bytes and parsed header info. The type and control ID shown in lists are derived from
 * MessageInfo. Ack code, ack text, ack delay and status raise PropertyChanged when set, so bound
 * views follow later changes to the reply.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HL7MllpTool.Models
{
    public class ReceivedHl7Message : INotifyPropertyChanged
    {
        private string? _ackCode;
        private string? _ackMessage;
        private string? _status;
        private int _ackDelayMilliseconds;

        public Guid Id { get; set; }

        public DateTime ReceivedAt { get; set; }

        public string? RemoteEndpoint { get; set; }

        public int ListenerPort { get; set; }

        public string? EncodingName { get; set; }

        public string? RawMessage { get; set; }

        /// <summary>
        /// Raw MLLP frame bytes.
        /// </summary>
        public byte[]? RawFrameBytes { get; set; }

        public Hl7MessageInfo? MessageInfo { get; set; }

        /// <summary>
        /// Null MessageInfo gives empty text, and a blank trigger event gives the type alone.
        /// Otherwise type and trigger are joined with "^", so ADT and A01 give "ADT^A01".
        /// </summary>
        public string DisplayMessageType =>
            MessageInfo == null
                ? string.Empty
                : string.IsNullOrWhiteSpace(MessageInfo.TriggerEvent)
                    ? MessageInfo.MessageType
                    : $"{MessageInfo.MessageType}^{MessageInfo.TriggerEvent}";

        /// <summary>
        /// Empty without MessageInfo; otherwise the parsed control ID, which is null if it was
        /// never set.
        /// </summary>
        public string ControlId => MessageInfo != null ? MessageInfo.MessageControlId : string.Empty;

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

        public int AckDelayMilliseconds
        {
            get => _ackDelayMilliseconds;
            set
            {
                _ackDelayMilliseconds = value;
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

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null!)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

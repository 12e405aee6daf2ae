/*
 * Holds one auto-ACK rule as a bindable object: every setter stores its value and raises
 * PropertyChanged with the property's name, even when the value is unchanged, so bound views
 * refresh on each assignment. Clone copies the five values into a new instance with no
 * subscribers, which is how the listener keeps its own snapshot of the rules.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// Auto-ACK rule: messages whose type matches MessagePattern ('*' and '?' as wildcards) get
    /// AckCode after DelayMilliseconds. Changes are raised so edits reach running listeners.
    /// </summary>
    public class AckRule : INotifyPropertyChanged
    {
        private bool _isEnabled;
        private string _messagePattern = string.Empty;
        private string _ackCode = "AA";
        /// <summary>
        /// Zero sends the ACK at once; the listener treats negative values as zero.
        /// </summary>
        private int _delayMilliseconds;
        private string _description = string.Empty;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        public string MessagePattern
        {
            get => _messagePattern;
            set
            {
                _messagePattern = value;
                OnPropertyChanged();
            }
        }

        public string AckCode
        {
            get => _ackCode;
            set
            {
                _ackCode = value;
                OnPropertyChanged();
            }
        }

        public int DelayMilliseconds
        {
            get => _delayMilliseconds;
            set
            {
                _delayMilliseconds = value;
                OnPropertyChanged();
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The event is not copied, so edits on the clone notify only the clone's own subscribers.
        /// </summary>
        public AckRule Clone() => new()
        {
            IsEnabled = IsEnabled,
            MessagePattern = MessagePattern,
            AckCode = AckCode,
            DelayMilliseconds = DelayMilliseconds,
            Description = Description
        };

        /// <summary>
        /// CallerMemberName supplies the setter's name, so each setter calls this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null!)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Bindable row for one script step, raising PropertyChanged so the editing UI follows its type,
 * value and pause. Setters notify only on a real change. Switching Type clears Value and also
 * announces PlaceholderText and IsValueEditable, which derive from Type and have no setters.
 * Number is a plain property and raises nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ConnectIVRTester
{
    public class Step : INotifyPropertyChanged
    {
        public int Number { get; set; }

        private StepType _type;
        public StepType Type
        {
            get => _type;
            set
            {
                if (_type != value)
                {
                    _type = value;
                    // Clearing goes through the Value setter, so when the old value was not empty,
                    // a Value notification fires before the Type one.
                    Value = string.Empty;      // a new step type always starts with an empty value
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PlaceholderText));
                    OnPropertyChanged(nameof(IsValueEditable));
                }
            }
        }

        private string _value = string.Empty;
        public string Value
        {
            get => _value;
            set
            {
                // Equal assignments return without notifying, so rebinding the same text raises
                // nothing.
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged();
                }
            }
        }

        // Seconds to wait before executing this step.
        private int _pauseSecondsBefore = 3;
        public int PauseSecondsBefore
        {
            get => _pauseSecondsBefore;
            set
            {
                if (_pauseSecondsBefore != value)
                {
                    _pauseSecondsBefore = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsValueEditable => Type != StepType.HangUp;

        /// <summary>
        /// Every type other than Numeric and Voice, including HangUp, gets the no-value text.
        /// </summary>
        public string PlaceholderText => Type switch
        {
            StepType.Numeric => "Digits, #, *, w(pause), e.g. 323445",
            StepType.Voice => "Text to speak",
            _ => "(ends the call - no value needed)"
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so bare calls in setters announce
        /// that property.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

using System;

namespace WellaTec
{
    // Carries the name of the device that started the conference.
    public class ConferenceStartedEventArgs : EventArgs
    {
        public ConferenceStartedEventArgs(string initiatorName)
        {
            InitiatorName = initiatorName;
        }

        public string InitiatorName { get; private set; }
    }
}

using System;

namespace WellaTec
{
    // Carries the HTML information text sent by the kiosk.
    public class InformationChangedEventArgs : EventArgs
    {
        public InformationChangedEventArgs(string information)
        {
            Information = information;
        }

        public string Information { get; private set; }
    }
}

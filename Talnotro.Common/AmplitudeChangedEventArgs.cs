using System;

namespace Talnotro.Common
{
    public class AmplitudeChangedEventArgs : EventArgs
    {
        public AmplitudeChangedEventArgs(int amplitude, int length)
        {
            Amplitude = amplitude;
            Length = length;
        }

        // The frame's peak 16-bit sample, as a magnitude.
        public int Amplitude { get; private set; }

        // The frame's duration in milliseconds.
        public int Length { get; private set; }
    }
}

// Stand-in for the native DirectSound output device of Talnotro.AudioVideo: there is no sound card here.
using System;

namespace Talnotro.AudioVideo
{
    public class SoundDevice
    {
        // 16-bit mono PCM at 22050 Hz.
        public const int SampleRate = 22050;
        public const int BytesPerSecond = SampleRate * 2;

        public static bool CheckDevice()
        {
            return true;
        }

        public void Start(IntPtr windowHandle)
        {
        }
    }
}

// Stand-in for the native DirectSound sample player of Talnotro.AudioVideo: there is no sound card here.
// It reads the PCM data of the WAV file it is given and steps through it while playing.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Talnotro.AudioVideo
{
    public class SoundSample
    {
        private readonly object lockObject = new object();
        private readonly SoundDevice device;
        private byte[] samples;
        private int bytesPerSecond;
        private Timer timer;

        public SoundSample(SoundDevice device)
        {
            this.device = device;
        }

        public int Position { get; private set; }

        public void LoadSample(Stream stream)
        {
            var reader = new BinaryReader(stream, Encoding.ASCII);
            if (new string(reader.ReadChars(4)) != "RIFF")
                throw new InvalidDataException("Not a RIFF file.");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException("Not a WAVE file.");

            while (true)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    var chunk = reader.ReadBytes(size);
                    bytesPerSecond = BitConverter.ToInt32(chunk, 8);
                }
                else if (id == "data")
                {
                    if (bytesPerSecond == 0)
                        throw new InvalidDataException("The WAVE format is missing.");
                    samples = reader.ReadBytes(size);
                    return;
                }
                else
                    reader.ReadBytes(size + (size & 1));
            }
        }

        public void PlayLooping()
        {
            lock (lockObject)
            {
                if (samples == null || timer != null)
                    return;

                Position = 0;
                timer = new Timer(OnTimer, null, 0, 100);
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void OnTimer(object state)
        {
            lock (lockObject)
            {
                if (timer != null && samples.Length > 0)
                    Position = (Position + bytesPerSecond / 10) % samples.Length;
            }
        }
    }
}

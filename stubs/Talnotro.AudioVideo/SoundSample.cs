// Stand-in for the native DirectSound sample player of Talnotro.AudioVideo: there is no sound card here.
// It reads the WAV file it is given up to its PCM data; playing it is silent.
using System;
using System.IO;
using System.Text;

namespace Talnotro.AudioVideo
{
    public class SoundSample
    {
        public SoundSample(SoundDevice device)
        {
        }

        public void LoadSample(Stream stream)
        {
            var reader = new BinaryReader(stream, Encoding.ASCII);
            if (new string(reader.ReadChars(4)) != "RIFF")
                throw new InvalidDataException("Not a RIFF file.");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException("Not a WAVE file.");

            var bytesPerSecond = 0;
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
                    return;
                }
                else
                    reader.ReadBytes(size + (size & 1));
            }
        }

        public void PlayLooping()
        {
        }

        public void Stop()
        {
        }
    }
}

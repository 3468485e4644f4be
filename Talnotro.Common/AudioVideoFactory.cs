using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Talnotro.AudioVideo;

namespace Talnotro.Common
{
    // Creates and starts the audio and video devices that its settings describe.
    // Only the owner's Dispatcher is kept: the settings tool's tests call ListCameras under Mono,
    // where a class with a field of a WPF type does not load.
    public class AudioVideoFactory
    {
        public AudioVideoFactory(Window owner)
        {
            Dispatcher = owner.Dispatcher;
        }

        public string CameraName { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public int? ScreenIndex { get; set; }

        public bool GrabMouse { get; set; }

        public SoundDevice SoundDevice { get; set; }

        // The owner's Dispatcher, on which the image sources are created and written.
        internal Dispatcher Dispatcher { get; private set; }

        public static bool CheckCamera(string name)
        {
            return ListCameras().Contains(name);
        }

        public static List<string> ListCameras()
        {
            return CameraBaseGrabber.GetCameraNames();
        }

        // A camera for a camera name, else a screen for a screen index, else a fake source.
        public IVideoSource StartVideoSource()
        {
            if (!string.IsNullOrEmpty(CameraName))
            {
                var camera = new CameraGrabber();
                camera.Start(CameraName, CameraWidth, CameraHeight);
                return camera;
            }
            if (ScreenIndex != null)
            {
                var screen = new ScreenGrabber();
                screen.Start(ScreenIndex.Value, GrabMouse);
                return screen;
            }
            var fake = new FakeGrabber();
            fake.Start(CameraWidth, CameraHeight);
            return fake;
        }

        public SoundRecorder StartSoundRecorder()
        {
            var recorder = new SoundRecorder();
            recorder.Start();
            return recorder;
        }

        public SoundPlayer StartSoundPlayer()
        {
            var player = new SoundPlayer(SoundDevice);
            player.Start();
            return player;
        }
    }
}

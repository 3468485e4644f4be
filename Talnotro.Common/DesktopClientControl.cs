using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Talnotro.Common
{
    // Shows the remote screen scaled to fit; while InputGrabber is set, the mouse and keyboard input over it
    // goes to the grabber, positions relative to the image.
    public class DesktopClientControl : Decorator
    {
        private Image image = new Image { Stretch = Stretch.Uniform };
        private InputGrabber inputGrabber;

        public DesktopClientControl()
        {
            Child = image;
            Focusable = true;
            FocusVisualStyle = null;
            image.MouseMove += OnImageMouseMove;
            image.MouseDown += OnImageMouseDown;
            image.MouseUp += OnImageMouseUp;
            image.MouseWheel += OnImageMouseWheel;
        }

        public ImageSource ImageSource
        {
            get { return image.Source; }
            set { image.Source = value; }
        }

        public InputGrabber InputGrabber
        {
            get { return inputGrabber; }
            set
            {
                if (inputGrabber != null && inputGrabber != value)
                {
                    inputGrabber.Clear();
                }
                inputGrabber = value;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (inputGrabber != null)
            {
                inputGrabber.KeyPress(GetVirtualKey(e));
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            if (inputGrabber != null)
            {
                inputGrabber.KeyRelease(GetVirtualKey(e));
                e.Handled = true;
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            inputGrabber?.Clear();
        }

        private static int GetVirtualKey(KeyEventArgs e)
        {
            return KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        }

        private void OnImageMouseMove(object sender, MouseEventArgs e)
        {
            if (inputGrabber != null)
            {
                SendPosition(e);
            }
        }

        private void OnImageMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (inputGrabber != null)
            {
                Focus();
                image.CaptureMouse();
                SendPosition(e);
                inputGrabber.MousePress((int)e.ChangedButton);
                e.Handled = true;
            }
        }

        private void OnImageMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (inputGrabber != null)
            {
                SendPosition(e);
                inputGrabber.MouseRelease((int)e.ChangedButton);
                e.Handled = true;
            }
            image.ReleaseMouseCapture();
        }

        private void OnImageMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (inputGrabber != null)
            {
                inputGrabber.MouseWheel(e.Delta);
                e.Handled = true;
            }
        }

        private void SendPosition(MouseEventArgs e)
        {
            var position = e.GetPosition(image);
            inputGrabber.MouseMove(position.X / image.ActualWidth, position.Y / image.ActualHeight);
        }
    }
}

/*
 * Slider that exposes its template's Track.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Talnotro.Common
{
    public class ControllerSlider : Slider
    {
        private Track trackControl;
        public Track TrackControl
        {
            get { return trackControl; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Stays null if the template lacks a Track named PART_Track; refreshed on each
            // template application.
            trackControl = GetTemplateChild("PART_Track") as Track;
        }
    }
}

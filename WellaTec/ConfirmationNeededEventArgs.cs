using System;

namespace WellaTec
{
    // Asks the view for a confirmation.
    public class ConfirmationNeededEventArgs : EventArgs
    {
        public string Caption { get; set; }

        public string Text { get; set; }

        public string ConfirmtText { get; set; }

        public string DenyText { get; set; }

        public bool IsAccepted { get; set; }
    }
}

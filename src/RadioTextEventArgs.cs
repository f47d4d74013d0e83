using System;

namespace DABRadio
{
    /// <summary>
    /// Structure for RadioTextEventArgs. Hold communication between Radio and MCU. 
    /// Radio Text is story/slideshow
    /// </summary>
    public class RadioTextEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed, so it may be null or empty; handlers should check before showing it.
        /// </summary>
        private string _text;

        /// <summary>
        /// Constructor for RadioTextEventArgs
        /// </summary>
        public RadioTextEventArgs(string Text)
        {
            _text = Text;
        }

        public string Text
        {
            get { return _text; }
        }

    }
}

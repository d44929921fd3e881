/*
 * Event data carrying a single piece of text for the POS display, given either to the constructor
 * or set later through Text.
 */
using System;
using TELNOVO.PaymentTransactionEngine.HostDrivers;

namespace TELNOVO.PaymentTransactionEngine
{
    public class PosDisplayEventArgs : System.EventArgs
    {
        private string _text;
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public PosDisplayEventArgs()
        {
        }

        public PosDisplayEventArgs(string text)
        {
            _text = text;
        }
    }
}

/*
 * Message-only exception, which the tests expect SerialADM.Open to throw on bad addresses.
 */
using System;

namespace Tellera.Exceptions {
    public class TelleraInvalidParameterException : Exception {
        public TelleraInvalidParameterException(string message) : base(message) { }
    }
}

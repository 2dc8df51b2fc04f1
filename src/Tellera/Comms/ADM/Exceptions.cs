/*
 * Exception types for packet handling: a base that carries a message, a timeout that prefixes its
 * context, and a checksum failure that shows the calculated and received values in hexadecimal.
 */
using System;

namespace Tellera.Comms.ADM {
    internal class ADMException : Exception {
        public ADMException(string message) : base(message) { }
    }

    internal class ADMTimeoutException : ADMException {
        public ADMTimeoutException(string context) : base("Timeout in " + context) { }
    }

    internal class ChecksumFailException : ADMException {
        public ChecksumFailException(ushort CalcCheckSum, ushort CheckSum) 
            : base("Comms Checksum Failed - expected " + Convert.ToString(CalcCheckSum,16) + " got " + Convert.ToString(CheckSum,16))
        { }
    }
}

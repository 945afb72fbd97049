/*
 * Exception subtype that adds nothing to Exception beyond three constructors passing the message
 * and inner exception through.
 */
using System;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    class MotorException : Exception
    {
        public MotorException()
        {
        }
        public MotorException(string message) : base(message)
        {
        }
        public MotorException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

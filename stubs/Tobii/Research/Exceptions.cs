// Stands in for the exceptions of the Tobii Pro SDK (Tobii.Research) that the project catches.
using System;

namespace Tobii.Research
{
    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException(string message)
            : base(message)
        {
        }
    }

    public class NotInCalibrationModeException : Exception
    {
        public NotInCalibrationModeException()
            : base("The eye tracker is not in calibration mode.")
        {
        }
    }

    public class DisplayAreaNotValidException : Exception
    {
    }

    public class InsufficientLicenseException : Exception
    {
    }

    public class InternalErrorException : Exception
    {
    }
}

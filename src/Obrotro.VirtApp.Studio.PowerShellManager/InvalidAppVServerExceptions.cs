using System;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The App-V management server could not be reached or is not one.
    /// </summary>
    public class InvalidAppVManagementServerException : Exception
    {
        public InvalidAppVManagementServerException(string message) : base(message)
        {
        }

        /// <summary>
        /// The inner exception keeps the underlying connection or validation failure.
        /// </summary>
        public InvalidAppVManagementServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The App-V publishing server could not be reached or is not one.
    /// </summary>
    public class InvalidAppVPublishingServerException : Exception
    {
        public InvalidAppVPublishingServerException(string message) : base(message)
        {
        }

        /// <summary>
        /// The inner exception keeps the underlying connection or validation failure.
        /// </summary>
        public InvalidAppVPublishingServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

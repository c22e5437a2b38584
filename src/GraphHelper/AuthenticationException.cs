using System;

namespace GraphHelper
{
    /// <summary>
    /// Thrown when the sign-in service refuses the application or cannot be reached.
    /// </summary>
    public class AuthenticationException : Exception
    {
        /// <summary>
        /// innerException carries the network failure when the service cannot be reached; it is
        /// null when the service refused the application.
        /// </summary>
        public AuthenticationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

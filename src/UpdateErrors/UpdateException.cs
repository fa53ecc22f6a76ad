using System;

namespace UpdateErrors
{
    /// <summary>
    /// Error raised while an update is applied.
    /// </summary>
    public class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }

        /// <summary>
        /// Builds the message by filling the format with the arguments.
        /// </summary>
        public UpdateException(string format, params object[] args) : base(string.Format(format, args)) { }
    }
}

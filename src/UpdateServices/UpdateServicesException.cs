using System;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.UpdateServices
{
    /// <summary>
    /// Represents an exception caused by an update check or download
    /// failure.
    /// </summary>
    [Serializable]
    public class UpdateServicesException : CyvanixException
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServicesException"/> class.
        /// </summary>
        public UpdateServicesException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServicesException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public UpdateServicesException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServicesException"/> class with a specified error message
        ///  // and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception. If the <paramref name="inner" /> parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public UpdateServicesException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServicesException"/> class with an embedded source exception.
        /// </summary>
        /// <param name="source">The source exception.</param>
        public UpdateServicesException(Exception source)
            : this(source != null ? source.Message : string.Empty, source)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServicesException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="info"/> parameter is null.</exception>
        /// <exception cref="SerializationException">The class name is null or <see cref="P:Exception.HResult"/> is zero (0).</exception>
        protected UpdateServicesException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion Construction
    }
}

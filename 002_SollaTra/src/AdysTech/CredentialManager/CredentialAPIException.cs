/*
 * Exception for credential API failures that carries a numeric error code through
 * ExternalException and can also name the API that failed.
 */
using System;
using System.Runtime.Serialization;

namespace AdysTech.CredentialManager
{
    [Serializable()]
    public class CredentialAPIException : System.Runtime.InteropServices.ExternalException
    {
        public string APIName { get; internal set; }

        /// <summary>
        /// Of the constructors, only this one sets APIName; the others leave it null.
        /// </summary>
        public CredentialAPIException(string message, string api, int errorCode) : base(message, errorCode) => APIName = api;
        public CredentialAPIException(string message, int errorCode) : base(message, errorCode) { }

        public CredentialAPIException(string message) : base(message) { }

        public CredentialAPIException(string message, Exception innerException) : base(message, innerException) { }

        public CredentialAPIException() { }

        /// <summary>
        /// Restores only the base exception state, so APIName is not restored.
        /// </summary>
        protected CredentialAPIException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

    }

}

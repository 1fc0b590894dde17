using System;


namespace DockManagerProvider
{
    /// <summary>
    /// An exception thrown when a dock resource is not found.
    /// </summary>
    [Serializable()]
    public class DockDoesNotExistException : System.Exception
    {
        /// <summary>
        /// <c>Default DockDoesNotExistException constructor</c>.
        /// </summary>
        public DockDoesNotExistException() : base() { }
        /// <summary>
        /// The given text becomes the inherited Message property.
        /// </summary>
        public DockDoesNotExistException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying failure as InnerException, so its type and stack trace stay
        /// available to callers.
        /// </summary>
        public DockDoesNotExistException(string message, System.Exception inner) : base(message, inner) { }

        // A constructor is needed for serialization when an exception propagates from a remoting server to the client.
        protected DockDoesNotExistException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }
}

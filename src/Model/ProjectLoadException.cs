using System;
using System.Runtime.Serialization;

namespace LFSRecord2.Model
{
    /// <summary>
    /// Marked serializable; the protected constructor below rebuilds it, keeping the message and
    /// inner exception.
    /// </summary>
    [Serializable()]
    public class ProjectLoadException : Exception
    {
        public ProjectLoadException() : base() { }
        public ProjectLoadException(string message) : base(message) { }
        public ProjectLoadException(string message, System.Exception inner) : base(message, inner) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client.
        protected ProjectLoadException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}

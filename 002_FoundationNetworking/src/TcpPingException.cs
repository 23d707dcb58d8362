using System;
using System.Runtime.Serialization;

namespace Foundation.Networking
{
	/// <summary>
	/// The class representing exceptions specific to <see cref="TcpPing"/>.
	/// </summary>
	[Serializable]
	public class TcpPingException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TcpPingException"/> class with default properties.
		/// </summary>
		public TcpPingException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TcpPingException"/> class with a specified error message.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public TcpPingException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TcpPingException"/> class with a specified error message 
		/// and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
		public TcpPingException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TcpPingException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		protected TcpPingException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

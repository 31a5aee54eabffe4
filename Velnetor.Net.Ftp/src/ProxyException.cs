using System;

namespace Velnetor.Net.Sockets
{
	/// <summary>
	/// Thrown when a connection, or the proxy it goes through, fails.
	/// </summary>
	public class ProxyException : ApplicationException
	{
		private ProxyStatus status;

		/// <summary>
		/// Constructs a new exception based on a status enum.
		/// </summary>
		public ProxyException(ProxyStatus status) : base(String.Format("The connection failed: {0}.", status))
		{
			this.status = status;
		}

		/// <summary>
		/// Gets this exceptions status.
		/// </summary>
		public ProxyStatus Status
		{
			get { return status; }
		}
	}
}

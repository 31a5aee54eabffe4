using System;

namespace Velnetor.Net.Sockets
{
	/// <summary>
	/// Describes the proxy that a ProxySocket connects through.
	/// </summary>
	public class ProxyInfo
	{
		private ProxyType type = ProxyType.NO_PROXY;
		private String host = null;
		private int port = 0;

		/// <summary>
		/// The kind of proxy.  NO_PROXY connects straight to the host.
		/// </summary>
		public ProxyType Type
		{
			get { return type; }
			set { type = value; }
		}

		/// <summary>
		/// The proxy's host name or address.
		/// </summary>
		public String Host
		{
			get { return host; }
			set { host = value; }
		}

		/// <summary>
		/// The proxy's port.
		/// </summary>
		public int Port
		{
			get { return port; }
			set { port = value; }
		}
	}
}

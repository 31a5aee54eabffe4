namespace Velnetor.Net.Sockets
{
	/// <summary>
	/// How a ProxySocket reaches its peer.
	/// </summary>
	public enum ProxyType
	{
		/// <summary>
		/// No proxy: the socket connects straight to the host.
		/// </summary>
		NO_PROXY,

		/// <summary>
		/// An ftp proxy that takes the target in the user name, as in "USER name@host:port".
		/// </summary>
		USER_PROXY,

		/// <summary>
		/// An ftp proxy that takes the target in a "SITE host" command.
		/// </summary>
		SITE_PROXY,

		/// <summary>
		/// An ftp proxy that takes the target in an "OPEN host" command.
		/// </summary>
		OPEN_PROXY,

		/// <summary>
		/// An http proxy that tunnels the connection with CONNECT.
		/// </summary>
		CERN_PROXY,

		/// <summary>
		/// A SOCKS version 4 proxy.
		/// </summary>
		SOCKS4_PROXY,

		/// <summary>
		/// A SOCKS version 5 proxy.
		/// </summary>
		SOCKS5_PROXY
	}

	/// <summary>
	/// Status value returned by ProxyException.
	/// </summary>
	public enum ProxyStatus
	{
		/// <summary>
		/// The connection ended before the expected data arrived.
		/// </summary>
		NoData,

		/// <summary>
		/// The proxy refused the connection.
		/// </summary>
		Refused,

		/// <summary>
		/// The proxy did not answer in its protocol.
		/// </summary>
		ProtocolError
	}
}

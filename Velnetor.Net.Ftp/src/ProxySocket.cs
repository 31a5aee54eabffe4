using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Velnetor.Net.Sockets
{
	/// <summary>
	/// A tcp stream socket that can reach its peer through a proxy.  Lines and raw data are read
	/// through one buffer, so no byte is lost between ReadLine and Receive.
	/// </summary>
	public class ProxySocket
	{
		private Socket socket = null;
		private byte[] readBuffer = new byte[4096];
		private int readStart = 0;
		private int readEnd = 0;

		/// <summary>
		/// Constructs a new, unconnected ProxySocket.
		/// </summary>
		public ProxySocket()
		{
		}

		private ProxySocket(Socket socket)
		{
			this.socket = socket;
		}

		/// <summary>
		/// Connects to the host.  Any earlier connection is closed first, so a socket can be
		/// reused.
		/// </summary>
		public void Connect(String host, int port, ProxyInfo proxy)
		{
			Close();
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				ProxyType type = (proxy == null) ? ProxyType.NO_PROXY : proxy.Type;
				if (type == ProxyType.NO_PROXY)
				{
					socket.Connect(host, port);
				}
				else
				{
					// USER, SITE and OPEN proxies are ftp servers themselves: FtpClient names the
					// host in its commands.
					socket.Connect(proxy.Host, proxy.Port);
					switch (type)
					{
						case ProxyType.CERN_PROXY:
							ConnectHttp(host, port);
							break;
						case ProxyType.SOCKS4_PROXY:
							ConnectSocks4(host, port);
							break;
						case ProxyType.SOCKS5_PROXY:
							ConnectSocks5(host, port);
							break;
					}
				}
			}
			catch
			{
				Close();
				throw;
			}
		}

		/// <summary>
		/// Closes the socket.  It can be called again, and the socket can connect or bind again.
		/// </summary>
		public void Close()
		{
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
			readStart = readEnd = 0;
		}

		/// <summary>
		/// Indicates if the socket is connected.
		/// </summary>
		public bool Connected
		{
			get { return socket != null && socket.Connected; }
		}

		/// <summary>
		/// The local endpoint of the socket.
		/// </summary>
		public IPEndPoint LocalEndPoint
		{
			get { return (IPEndPoint)socket.LocalEndPoint; }
		}

		/// <summary>
		/// Binds a new listening socket to the endpoint's address.  The endpoint's own port may be
		/// taken, as a control connection's is, so the system gives the port.
		/// </summary>
		public void Bind(IPEndPoint point)
		{
			Close();
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Bind(new IPEndPoint(point.Address, 0));
		}

		public void Listen(int backlog)
		{
			socket.Listen(backlog);
		}

		/// <summary>
		/// Waits for a connection and returns it as a new ProxySocket.
		/// </summary>
		public ProxySocket Accept()
		{
			return new ProxySocket(socket.Accept());
		}

		/// <summary>
		/// Reads one line without its line end.  Returns null once the peer has closed.
		/// </summary>
		public String ReadLine()
		{
			MemoryStream line = new MemoryStream();
			int b;
			while ((b = ReadByte()) != '\n')
			{
				if (b < 0)
				{
					// The peer has closed; a last line without a line end is still returned.
					if (line.Length == 0)
						return null;
					break;
				}
				line.WriteByte((byte)b);
			}
			String text = Encoding.UTF8.GetString(line.ToArray());
			return text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text;
		}

		/// <summary>
		/// Writes the line followed by CR LF.
		/// </summary>
		public void WriteLine(String line)
		{
			byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
			Send(data, 0, data.Length);
		}

		/// <summary>
		/// Reads up to size bytes.  Returns 0 at the end of the stream.
		/// </summary>
		public int Receive(byte[] buffer, int offset, int size)
		{
			// Bytes that ReadLine has already taken from the socket come first.
			if (readStart < readEnd)
			{
				int length = Math.Min(size, readEnd - readStart);
				Buffer.BlockCopy(readBuffer, readStart, buffer, offset, length);
				readStart += length;
				return length;
			}
			return socket.Receive(buffer, offset, size, SocketFlags.None);
		}

		/// <summary>
		/// Sends all size bytes.
		/// </summary>
		public void Send(byte[] buffer, int offset, int size)
		{
			while (size > 0)
			{
				int sent = socket.Send(buffer, offset, size, SocketFlags.None);
				offset += sent;
				size -= sent;
			}
		}

		/// <summary>
		/// Asks an http proxy to tunnel to the host.  The reply's header is read up to its blank
		/// line; what follows it stays in the buffer for the next read.
		/// </summary>
		private void ConnectHttp(String host, int port)
		{
			WriteLine(String.Format("CONNECT {0}:{1} HTTP/1.0", host, port));
			WriteLine("");
			String line = ReadLine();
			if (line == null)
				throw new ProxyException(ProxyStatus.NoData);
			Match match = Regex.Match(line, "^HTTP/\\d\\.\\d (\\d)\\d\\d");
			if (!match.Success)
				throw new ProxyException(ProxyStatus.ProtocolError);
			if (match.Groups[1].Value != "2")
				throw new ProxyException(ProxyStatus.Refused);
			while ((line = ReadLine()) != "")
			{
				if (line == null)
					throw new ProxyException(ProxyStatus.NoData);
			}
		}

		/// <summary>
		/// Sends a SOCKS 4 CONNECT for the host's IPv4 address, with an empty user id.
		/// </summary>
		private void ConnectSocks4(String host, int port)
		{
			IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
			if (address == null)
				throw new SocketException((int)SocketError.AddressFamilyNotSupported);
			byte[] request = new byte[9];
			request[0] = 4;
			request[1] = 1;
			request[2] = (byte)(port >> 8);
			request[3] = (byte)port;
			address.GetAddressBytes().CopyTo(request, 4);
			Send(request, 0, request.Length);

			// The reply's version is 0 and its code 90 when the request is granted.
			byte[] reply = ReadBytes(8);
			if (reply[0] != 0)
				throw new ProxyException(ProxyStatus.ProtocolError);
			if (reply[1] != 90)
				throw new ProxyException(ProxyStatus.Refused);
		}

		/// <summary>
		/// Offers a SOCKS 5 proxy no authentication, then sends a CONNECT for the host's address,
		/// or its name when it is not an IPv4 address.
		/// </summary>
		private void ConnectSocks5(String host, int port)
		{
			Send(new byte[] { 5, 1, 0 }, 0, 3);
			byte[] reply = ReadBytes(2);
			if (reply[0] != 5)
				throw new ProxyException(ProxyStatus.ProtocolError);
			if (reply[1] != 0)
				throw new ProxyException(ProxyStatus.Refused);

			MemoryStream request = new MemoryStream();
			request.Write(new byte[] { 5, 1, 0 }, 0, 3);
			IPAddress address;
			if (IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetwork)
			{
				request.WriteByte(1);
				request.Write(address.GetAddressBytes(), 0, 4);
			}
			else
			{
				byte[] name = Encoding.ASCII.GetBytes(host);
				request.WriteByte(3);
				request.WriteByte((byte)name.Length);
				request.Write(name, 0, name.Length);
			}
			request.WriteByte((byte)(port >> 8));
			request.WriteByte((byte)port);
			Send(request.ToArray(), 0, (int)request.Length);

			reply = ReadBytes(4);
			if (reply[0] != 5)
				throw new ProxyException(ProxyStatus.ProtocolError);
			if (reply[1] != 0)
				throw new ProxyException(ProxyStatus.Refused);
			// The bound address and port are read and dropped.
			switch (reply[3])
			{
				case 1:
					ReadBytes(4 + 2);
					break;
				case 3:
					ReadBytes(ReadBytes(1)[0] + 2);
					break;
				case 4:
					ReadBytes(16 + 2);
					break;
				default:
					throw new ProxyException(ProxyStatus.ProtocolError);
			}
		}

		/// <summary>
		/// Reads exactly count bytes.
		/// </summary>
		private byte[] ReadBytes(int count)
		{
			byte[] data = new byte[count];
			int length;
			for (int offset = 0; offset < count; offset += length)
			{
				if ((length = Receive(data, offset, count - offset)) == 0)
					throw new ProxyException(ProxyStatus.NoData);
			}
			return data;
		}

		private int ReadByte()
		{
			if (readStart == readEnd)
			{
				readStart = 0;
				readEnd = socket.Receive(readBuffer);
				if (readEnd == 0)
					return -1;
			}
			return readBuffer[readStart++];
		}
	}
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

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
				socket.Connect(host, port);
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

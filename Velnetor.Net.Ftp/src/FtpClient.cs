using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Resources;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Runtime.Remoting.Messaging;
using Velnetor.Utils;
using Velnetor.Net.Sockets;

namespace Velnetor.Net.Ftp
{
	/// <summary>
	/// This component is an rfc-959 conformant ftp client.
	/// </summary>
	[LicenseProvider(typeof(LicenseExtractor))]
	public class FtpClient : IDisposable 
	{
		/// <summary>
		/// Supplies trace information.
		/// </summary>
		/// <param name="sender">The FtpClient component.</param>
		/// <param name="message">The raw ftp data being sent and received.</param>
		public delegate void TraceHandler(object sender, String message);

		/// <summary>
		/// Notifies the client of progress on a transfer.
		/// </summary>
		/// <param name="sender">The FtpClient component.</param>
		/// <param name="progress">The size of the bytes that have been transferred.</param>
		public delegate void ProgressHandler(object sender, long progress);

		/// <summary>
		/// Parses a line retrieved from the ftp server allowing the user to manually parse the listing.
		/// </summary>
		/// <param name="sender">The FtpClient component.</param>
		/// <param name="line">The raw line of text sent from the server.</param>
		/// <returns>FtpFileInfo</returns>
		public delegate FtpFileInfo ParseHandler(object sender, String line);

		/// <summary>
		/// Notifies the client of of trace information.  See <see cref="TraceHandler"/>.
		/// </summary>
		public event TraceHandler Trace
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				traceEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				traceEvent -= value;
			}
		}
		private TraceHandler traceEvent = null;

		/// <summary>
		/// Notifies the user of the progress of a transfer.  See <see cref="ProgressHandler"/>
		/// </summary>
		public event ProgressHandler Progress
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				progressEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				progressEvent -= value;
			}
		}
		private ProgressHandler progressEvent = null;

		/// <summary>
		/// Lets the user manually parse the file list.  See <see cref="ParseHandler"/>.
		/// </summary>
		public event ParseHandler Parse
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				parseEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				parseEvent -= value;
			}
		}
		private ParseHandler parseEvent = null;
 
		/// <summary>
		/// Fires the trace event.
		/// </summary>
		private void FireTrace(String message)
		{
			if (traceEvent != null)
				traceEvent(this, message);
		}

		/// <summary>
		/// Fires the progress event.
		/// </summary>
		private void FireProgress(long progress)
		{
			if (progressEvent != null)
				progressEvent(this, progress);
		}

		/// <summary>
		/// Fires the custom list parse event.
		/// </summary>
		private FtpFileInfo FireParse(String line)
		{
			if (parseEvent != null)
				return parseEvent(this, line);
			return null;
		}

		private License license = null;
		private ProxyInfo proxy = null;

		private ProxySocket socketControl = null;
		private ProxySocket socketData = null;
		private ProxySocket socketListen = null;
		private FtpResponse response = null;

		/// <summary>
		/// Transfers default to binary (TYPE I) and passive mode.
		/// </summary>
		private bool binary = true;
		private bool passive = true;

		/// <summary>
		/// Constructs a new FtpClient object.
		/// </summary>
		public FtpClient()
		{
			proxy = new ProxyInfo();
			socketControl = new ProxySocket();
			socketData = new ProxySocket();
			socketListen = new ProxySocket();
			// LicenseManager.Validate throws LicenseException when no valid license is granted, so
			// construction fails.
			license = LicenseManager.Validate(typeof(FtpClient), this);
		}

		/// <summary>
		/// Cleans up the FtpClient when finalized.
		/// </summary>
		~FtpClient()
		{
			Dispose();
		}

		/// <summary>
		/// Cleans up all resources associated with this FtpClient and clears the license.
		/// </summary>
		public void Dispose()
		{
			// The null check lets Dispose run more than once, including again from the finalizer,
			// without disposing the license twice.
			if (license != null)
			{
				license.Dispose();
				license = null;
			}

			CloseSockets();
		}

		/// <summary>
		/// Connects to the specified FTP site.
		/// </summary>
		public void Connect(String host, int port, String username, String password) 
		{  
			// Every operation locks the instance, so only one command-and-reply exchange uses the
			// control connection at a time.
			lock(this)
			{
				// Drops any earlier session so the same instance can reconnect.
				CloseSockets();

				socketControl.Connect(host, port, proxy);
				WaitResponse(220);

				// USER_PROXY packs the target host and port into the user name for the proxy. SITE
				// and OPEN name the target in a command of their own, and the user name follows
				// once the proxy passes on the target's 220 greeting.
				switch (proxy.Type)
				{
					case ProxyType.USER_PROXY:
						WriteCommand("USER {0}@{1}:{2}", username, host, port);
						break;
					case ProxyType.SITE_PROXY:
						WriteCommand("SITE {0}", host);
						WaitResponse(220);
						WriteCommand("USER {0}", username);
						break;
					case ProxyType.OPEN_PROXY:
						WriteCommand("OPEN {0}", host);
						WaitResponse(220);
						WriteCommand("USER {0}", username);
						break;
					default:
						WriteCommand("USER {0}", username);
						break;
				}

				// Every branch must get 331 after its USER. A server that answers USER with 230
				// makes Connect throw.
				WaitResponse(331);
				WriteCommand("PASS {0}", password);
				WaitResponse(230);
			}
		}

		/// <summary>
		/// Closes the connection to the FTP site.
		/// </summary>
		public void Disconnect()
		{
			socketData.Close();
			socketControl.Close();
		}

		/// <summary>
		/// Aborts the current transfer.
		/// </summary>
		public void Abort()
		{
			if (Connected)
			{
				WriteCommand("ABOR");
				// ABOR is written without taking the lock so that it reaches the server while a
				// transfer holds the lock. The lock then waits until that operation returns, so
				// its replies are read before the abort reply is, and no other operation reads
				// in between.
				lock(this)
				{
					WaitResponse(225, 226);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Retreives a list of files and directories from the server.
		/// </summary>
		public ArrayList GetList(String pattern)
		{
			if (Connected)
			{
				lock(this)
				{
					return RetreiveListing(pattern);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Fetches a file from the ftp server.
		/// </summary>
		public void GetFile(String remote, String local, long restart)
		{
			if (Connected)
			{
				lock(this)
				{
					TransferFile(remote, local, restart, 0);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Puts a file on the server.
		/// </summary>
		public void PutFile(String local, String remote)
		{
			if (Connected)
			{
				lock(this)
				{
					TransferFile(remote, local, 0, 1);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Appends a file to a remote file.
		/// </summary>
		public void AppendFile(String local, String remote)
		{
			if (Connected)
			{
				lock(this)
				{
					TransferFile(remote, local, 0, 2);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Renames a file.
		/// </summary>
		public void RenameFile(String from, String to)
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("RNFR {0}", from);
					WaitResponse(350);
					WriteCommand("RNTO {0}", to);
					WaitResponse(250);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Deletes a file.
		/// </summary>
		public void DeleteFile(String filename)
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("DELE {0}", filename);
					WaitResponse(250);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Gets the file size.
		/// </summary>
		public long GetFileSize(String filename)
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("SIZE {0}", filename);
					WaitResponse(213);
					return ParseLong(response.Text);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		public DateTime GetFileDate(String filename)
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("MDTM {0}", filename);
					WaitResponse(213);
					return ParseDate(response.Text);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Creates a directory.
		/// </summary>
		public void CreateDirectory(String directory)
		{
			if (Connected)
			{
				lock (this)
				{
					WriteCommand("MKD {0}", directory);
					WaitResponse(257);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Changes the currect directory.  The "." and ".." pseudo-directories can be used.
		/// </summary>
		public void ChangeDirectory(String directory)
		{
			if (Connected)
			{
				lock(this)
				{
					// Only ".." maps to CDUP, whose format string ignores the argument. "." and
					// every other value go through CWD.
					WriteCommand(directory == ".." ? "CDUP" : "CWD {0}", directory);
					WaitResponse(250);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Deletes a directory.
		/// </summary>
		public void DeleteDirectory(String directory)
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("RMD {0}", directory);
					WaitResponse(250);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Gets the current directory on the server.
		/// </summary>
		public String GetCurrentDirectory()
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("PWD");
					WaitResponse(257);
					return ParsePwdResponse(response);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Sends a command to the FTP server.
		/// </summary>
		public void SendCommand(String command)
		{
			if (Connected)
			{
				lock(this)
				{
					WriteCommand("{0}", command);
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// Reads the last command's results from the server.
		/// </summary>
		public FtpResponse ReadResponse()
		{
			if (Connected)
			{
				lock(this)
				{
					WaitResponse(0);
					return response;
				}
			}
			else
			{
				throw new FtpException(FtpStatus.NotConnected);
			}
		}

		/// <summary>
		/// The proxy configuration.
		/// </summary>
		public ProxyInfo Proxy
		{
			get { return proxy; }
			set { proxy = value; }
		}

		/// <summary>
		/// Gets and sets the type of data that should be transfered.
		/// </summary>
		public bool Binary
		{
			get { return binary; }
			set { binary = value; }
		} 
		
		/// <summary>
		/// Gets and sets the data transfer mode.
		/// </summary>
		public bool Passive
		{
			get { return passive; }
			set { passive = value; }
		}

		/// <summary>
		/// Indicates if this connection is currently active.
		/// </summary>
		public bool Connected
		{
			// Reflects only the control connection.
			get { return socketControl.Connected; }
		}

		#region Asynchronous Methods
		/// <summary>
		/// Each Begin method runs the blocking operation on a thread-pool thread through
		/// BeginInvoke. The Begin methods return nothing, so the IAsyncResult is only available in
		/// the callback. Pass it to the matching End method, which rethrows any exception from the
		/// operation.
		/// </summary>
		private delegate void ConnectDelegate(String host, int port, String username, String password);

		public void BeginConnect(String host, int port, String username, String password, AsyncCallback callback, object state)
		{
			ConnectDelegate cd = new ConnectDelegate(Connect);
			cd.BeginInvoke(host, port, username, password, callback, state);
		}

		public void EndConnect(IAsyncResult result)
		{
			// A result from a different Begin method casts to null here and fails on EndInvoke.
			ConnectDelegate cd = (((AsyncResult)result).AsyncDelegate) as ConnectDelegate;
			cd.EndInvoke(result);
		}

		private delegate void DisconnectDelegate();

		public void BeginDisconnect(AsyncCallback callback, object state)
		{
			DisconnectDelegate dd = new DisconnectDelegate(Disconnect);
			dd.BeginInvoke(callback, state);
		}

		public void EndDisconnect(IAsyncResult result)
		{
			DisconnectDelegate dd = (((AsyncResult)result).AsyncDelegate) as DisconnectDelegate;
			dd.EndInvoke(result);
		}

		private delegate void AbortDelegate();

		public void BeginAbort(AsyncCallback callback, object state)
		{
			AbortDelegate ad = new AbortDelegate(Abort);
			ad.BeginInvoke(callback, state);
		}

		public void EndAbort(IAsyncResult result)
		{
			AbortDelegate ad = (((AsyncResult)result).AsyncDelegate) as AbortDelegate;
			ad.EndInvoke(result);
		}

		private delegate ArrayList GetListDelegate(String pattern);

		public void BeginGetList(String pattern, AsyncCallback callback, object state)
		{
			GetListDelegate gld = new GetListDelegate(GetList);
			gld.BeginInvoke(pattern, callback, state);
		}

		public ArrayList EndGetList(IAsyncResult result)
		{
			GetListDelegate gld = (((AsyncResult)result).AsyncDelegate) as GetListDelegate;
			return gld.EndInvoke(result);
		}

		private delegate void GetFileDelegate(String remote, String local, long restart);

		public void BeginGetFile(String remote, String local, long restart, AsyncCallback callback, object state)
		{
			GetFileDelegate gfd = new GetFileDelegate(GetFile);
			gfd.BeginInvoke(remote, local, restart, callback, state);
		}

		public void EndGetFile(IAsyncResult result)
		{
			GetFileDelegate gfd = (((AsyncResult)result).AsyncDelegate) as GetFileDelegate;
			gfd.EndInvoke(result);
		}

		private delegate void PutFileDelegate(String local, String remote);

		public void BeginPutFile(String local, String remote, AsyncCallback callback, object state)
		{
			PutFileDelegate pfd = new PutFileDelegate(PutFile);
			pfd.BeginInvoke(local, remote, callback, state);
		}

		public void EndPutFile(IAsyncResult result)
		{
			PutFileDelegate pfd = (((AsyncResult)result).AsyncDelegate) as PutFileDelegate;
			pfd.EndInvoke(result);
		}

		private delegate void AppendFileDelegate(String local, String remote);

		public void BeginAppendFile(String local, String remote, AsyncCallback callback, object state)
		{
			AppendFileDelegate afd = new AppendFileDelegate(AppendFile);
			afd.BeginInvoke(local, remote, callback, state);
		}

		public void EndAppendFile(IAsyncResult result)
		{
			AppendFileDelegate afd = (((AsyncResult)result).AsyncDelegate) as AppendFileDelegate;
			afd.EndInvoke(result);
		}

		private delegate void RenameFileDelegate(String from, String to);

		public void BeginRenameFile(String from, String to, AsyncCallback callback, object state)
		{
			RenameFileDelegate rfd = new RenameFileDelegate(RenameFile);
			rfd.BeginInvoke(from, to, callback, state);
		}

		public void EndRenameFile(IAsyncResult result)
		{
			RenameFileDelegate rfd = (((AsyncResult)result).AsyncDelegate) as RenameFileDelegate;
			rfd.EndInvoke(result);
		}

		private delegate void DeleteFileDelegate(String filename);

		public void BeginDeleteFile(String filename, AsyncCallback callback, object state)
		{
			DeleteFileDelegate dfd = new DeleteFileDelegate(DeleteFile);
			dfd.BeginInvoke(filename, callback, state);
		}

		public void EndDeleteFile(IAsyncResult result)
		{
			DeleteFileDelegate dfd = (((AsyncResult)result).AsyncDelegate) as DeleteFileDelegate;
			dfd.EndInvoke(result);
		}

		private delegate long GetFileSizeDelegate(String filename);

		public void BeginGetFileSize(String filename, AsyncCallback callback, object state)
		{
			GetFileSizeDelegate gfsd = new GetFileSizeDelegate(GetFileSize);
			gfsd.BeginInvoke(filename, callback, state);
		}

		public long EndGetFileSize(IAsyncResult result)
		{
			GetFileSizeDelegate gfsd = (((AsyncResult)result).AsyncDelegate) as GetFileSizeDelegate;
			return gfsd.EndInvoke(result);
		}

		private delegate DateTime GetFileDateDelegate(String filename);

		public void BeginGetFileDate(String filename, AsyncCallback callback, object state)
		{
			GetFileDateDelegate gfdd = new GetFileDateDelegate(GetFileDate);
			gfdd.BeginInvoke(filename, callback, state);
		}

		public DateTime EndGetFileDate(IAsyncResult result)
		{
			GetFileDateDelegate gfdd = (((AsyncResult)result).AsyncDelegate) as GetFileDateDelegate;
			return gfdd.EndInvoke(result);
		}

		private delegate void CreateDirectoryDelegate(String directory);

		public void BeginCreateDirectory(String directory, AsyncCallback callback, object state)
		{
			CreateDirectoryDelegate cdd = new CreateDirectoryDelegate(CreateDirectory);
			cdd.BeginInvoke(directory, callback, state);
		}

		public void EndCreateDirectory(IAsyncResult result)
		{
			CreateDirectoryDelegate cdd = (((AsyncResult)result).AsyncDelegate) as CreateDirectoryDelegate;
			cdd.EndInvoke(result);
		}

		private delegate void ChangeDirectoryDelegate(String directory);

		public void BeginChangeDirectory(String directory, AsyncCallback callback, object state)
		{
			ChangeDirectoryDelegate cdd = new ChangeDirectoryDelegate(ChangeDirectory);
			cdd.BeginInvoke(directory, callback, state);
		}

		public void EndChangeDirectory(IAsyncResult result)
		{
			ChangeDirectoryDelegate cdd = (((AsyncResult)result).AsyncDelegate) as ChangeDirectoryDelegate;
			cdd.EndInvoke(result);
		}

		private delegate void DeleteDirectoryDelegate(String directory);

		public void BeginDeleteDirectory(String directory, AsyncCallback callback, object state)
		{
			DeleteDirectoryDelegate ddd = new DeleteDirectoryDelegate(DeleteDirectory);
			ddd.BeginInvoke(directory, callback, state);
		}

		public void EndDeleteDirectory(IAsyncResult result)
		{
			DeleteDirectoryDelegate ddd = (((AsyncResult)result).AsyncDelegate) as DeleteDirectoryDelegate;
			ddd.EndInvoke(result);
		}

		private delegate String GetCurrentDirectoryDelegate();

		public void BeginGetCurrentDirectory(AsyncCallback callback, object state)
		{
			GetCurrentDirectoryDelegate gcd = new GetCurrentDirectoryDelegate(GetCurrentDirectory);
			gcd.BeginInvoke(callback, state);
		}

		public String EndGetCurrentDirectory(IAsyncResult result)
		{
			GetCurrentDirectoryDelegate gcd = (((AsyncResult)result).AsyncDelegate) as GetCurrentDirectoryDelegate;
			return gcd.EndInvoke(result);
		}

		private delegate void SendCommandDelegate(String command);

		public void BeginSendCommand(String command, AsyncCallback callback, object state)
		{
			SendCommandDelegate scd = new SendCommandDelegate(SendCommand);
			scd.BeginInvoke(command, callback, state);
		}

		public void EndSendCommand(IAsyncResult result)
		{
			SendCommandDelegate scd = (((AsyncResult)result).AsyncDelegate) as SendCommandDelegate;
			scd.EndInvoke(result);
		}

		private delegate FtpResponse ReadResponseDelegate();

		public void BeginReadResponse(AsyncCallback callback, object state)
		{
			ReadResponseDelegate rrd = new ReadResponseDelegate(ReadResponse);
			rrd.BeginInvoke(callback, state);
		}

		public FtpResponse EndReadResponse(IAsyncResult result)
		{
			ReadResponseDelegate rrd = (((AsyncResult)result).AsyncDelegate) as ReadResponseDelegate;
			return rrd.EndInvoke(result);
		}
		#endregion

		private void WaitResponse(int code)
		{
			WaitResponse(code, 0, 0);
		}

		private void WaitResponse(int code1, int code2)
		{
			WaitResponse(code1, code2, 0);
		}

		/// <summary>
		/// Only the first line of a reply (depth 0) is checked against the expected codes, and an
		/// expected code of 0 takes any reply. Deeper calls keep reading while a line has Dash set
		/// or carries code 0. The response field ends up holding the last line read, and callers
		/// parse that line afterwards.
		/// </summary>
		private void WaitResponse(int code1, int code2, int depth)
		{
			// When not connected, nothing is read and response keeps its previous value.
			if (Connected)
			{
				String line = socketControl.ReadLine();
				if (line != null)
				{
					response = new FtpResponse(line);
					FireTrace(line);
				
					if (depth == 0)
					{
						if (code1 != 0 && response.Code != code1 && response.Code != code2)
						{
							throw new FtpException(response);
						}
					}
					else
					{
						if (response.Code == 0)
						{
							WaitResponse(code1, code2, depth + 1);
						}
					}
					if (response.Dash)
					{
						WaitResponse(code1, code2, depth + 1);
					}
				}
				else
				{
					// A null line means the control connection has ended. Closing it makes
					// Connected false for later calls.
					socketControl.Close();
					throw new ProxyException(ProxyStatus.NoData);
				}
			}
		}

		/// <summary>
		/// Carriage returns and line feeds are stripped from string arguments, so a value cannot
		/// end the command line early and start another. The format string itself is not filtered,
		/// and the caller's params array is modified in place.
		/// </summary>
		private void WriteCommand(String command, params object[] args)
		{
			if (Connected)
			{
				if (args != null)
				{
					for (int i = 0; i < args.Length; i++)
					{
						String text = args[i] as String;
						if (text != null)
							args[i] = text.Replace("\r", "").Replace("\n", "");
					}
				}
				String cmd = String.Format(command, args);
				socketControl.WriteLine(cmd);
				// The password is masked before it reaches trace listeners.
				FireTrace(cmd.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase) ? "PASS ****" : cmd);
			}
		}

		private long ParseLong(String str)
		{
			try
			{
				// Only FormatException is wrapped. A value beyond the range of long surfaces as
				// OverflowException.
				return Convert.ToInt64(str);
			}
			catch (FormatException fe)
			{
				throw new FtpException(FtpStatus.ProtocolViolation, fe);
			}
		}

		private DateTime ParseDate(String str)
		{
			try
			{
				// Only the exact 14-digit form is accepted; fractional seconds fail as a protocol
				// violation. The result has DateTimeKind.Unspecified.
				return DateTime.ParseExact(str, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
			}
			catch (FormatException fe)
			{
				throw new FtpException(FtpStatus.ProtocolViolation, fe);
			}
		}

		private String ParsePwdResponse(FtpResponse response)
		{
			try
			{
				// The greedy match takes the text between the first and last double quote of the
				// reply.
				Regex regex = new Regex("\\x22(.*)\\x22");
				Match match = regex.Match(response.Text);
				return match.Groups[1].Value;
			}
			catch (Exception e)
			{
				throw new FtpException(FtpStatus.ProtocolViolation, e);
			}
		}

		/// <summary>
		/// Expects exactly six numbers, as in "(192,168,1,2,19,137)". The first four are packed low
		/// byte first, which IPEndPoint reads as 192.168.1.2. The port is 19 * 256 + 137 = 5001.
		/// The long cast keeps a fourth octet of 128 or more from turning the address negative.
		/// </summary>
		private IPEndPoint ParsePasvResponse(FtpResponse response)
		{
			Regex regex = new Regex("\\b\\d{1,3}");
			MatchCollection matches = regex.Matches(response.Text);
			if (matches.Count == 6)
			{
				return new IPEndPoint(Convert.ToInt32( matches[0].Value) |
					Convert.ToInt32( matches[1].Value) << 8 |
					Convert.ToInt32( matches[2].Value) << 16 |
					(long)Convert.ToInt32( matches[3].Value) << 24,
					Convert.ToInt32( matches[4].Value) << 8 |
					Convert.ToInt32( matches[5].Value));
			}
			else
			{
				throw new FtpException(FtpStatus.ProtocolViolation);
			}
		}

		/// <summary>
		/// PORT wants the high port byte first. BitConverter yields the low byte first on
		/// little-endian machines, so port 5001 gives bytes 137, 19 and the text "...,19,137". Only
		/// four address bytes are used, so the endpoint must be IPv4.
		/// </summary>
		private String FormatPortCommand(IPEndPoint point)
		{
			// PORT a1,a2,a3,a4,p1,p2
			byte[] address = point.Address.GetAddressBytes();
			byte[] port = BitConverter.GetBytes(point.Port);
			return String.Format("{0},{1},{2},{3},{4},{5}",
				address[0], address[1], address[2], address[3],
				port[1], port[0]);
		}

		private void TransferFile(String remote, String local, long restart, int type)
		{
			try
			{
				PrepareSockets();
				// TYPE is sent before every transfer because RetreiveListing switches the session
				// to ASCII.
				WriteCommand("TYPE {0}", binary ? "I" : "A");
				WaitResponse(200);
				// REST is sent only for a positive offset. Zero or a negative value starts from
				// the beginning.
				if (restart > 0)
				{
					WriteCommand("REST {0}", restart);
					WaitResponse(350);
				}
				// Transfer mode: 0 downloads (RETR), 1 uploads (STOR), 2 appends (APPE).
				switch (type)
				{
					case 0:
						WriteCommand("RETR {0}", remote);
						break;
					case 1:
						WriteCommand("STOR {0}", remote);
						break;
					case 2:
						WriteCommand("APPE {0}", remote);
						break;
				}
				// 125 means the data connection is already open; 150 means it is about to be
				// opened.
				WaitResponse(125, 150);
				try
				{
					// In active mode the server's incoming data connection is accepted here, after
					// the preliminary reply. The listener is then closed because no second
					// connection is expected.
					if (!passive)
					{
						socketData = socketListen.Accept();
						socketListen.Close();
					}
					// Modes above zero read an existing local file. A missing file throws before
					// any data is sent.
					using (FileStream file = new FileStream(local, (type > 0 || restart > 0) ? FileMode.Open : FileMode.Create, (type > 0) ? FileAccess.Read : FileAccess.Write))
					{
						byte[] buf = new byte[4096];
						int length;
						long transfered = 0;
						if (type == 0)
						{
							// A restarted download keeps the first restart bytes of the local file
							// and writes the rest after them.
							if (restart > 0)
							{
								file.SetLength(restart);
								file.Seek(restart, SeekOrigin.Begin);
							}
							while ((length = socketData.Receive(buf, 0, buf.Length)) > 0)
							{
								transfered += length;
								// Progress reports the running total of bytes, not the size of
								// each block. Downloads report before the block is written to
								// disk.
								FireProgress(transfered);
								file.Write(buf, 0, length);
							}
						}
						else
						{
							while ((length = file.Read(buf, 0, buf.Length)) > 0)
							{
								socketData.Send(buf, 0, length);
								transfered += length;
								FireProgress(transfered);
							}
						}
					}
				}
				finally
				{
					socketData.Close();
					WaitResponse(226);
				}
			}
			finally
			{
				socketListen.Close();
				socketData.Close();
			}
		}

		private ArrayList RetreiveListing(String pattern)
		{
			try
			{
				PrepareSockets();
				WriteCommand("TYPE A");
				WaitResponse(200);
				// A null pattern still sends "LIST " with a trailing space.
				WriteCommand("LIST {0}", pattern == null ? "" : pattern);
				// As in TransferFile, the 125/150 reply is read before the data connection is
				// accepted, so a refused LIST throws instead of waiting for a connection.
				WaitResponse(125, 150);
				if (!passive)
				{
					socketData = socketListen.Accept();
					socketListen.Close();
				}
				try
				{
					ArrayList list = new ArrayList();

					String line = socketData.ReadLine();
					while (line != null)
					{
						// The built-in parser is tried first, and the Parse event sees only the
						// lines it rejects. Lines that neither recognises are left out of the list
						// but still traced.
						FtpFileInfo info = FtpFileInfo.Parse(line);
						if (info == null)
						{
							info = FireParse(line);
						}
						if (info != null)
						{
							list.Add(info);
						}
						FireTrace(line);
						line = socketData.ReadLine();
					}

					return list;
				}
				finally
				{
					socketData.Close();
					WaitResponse(226);
				}
			}
			finally
			{
				socketListen.Close();
				socketData.Close();
			}
		}

		private void PrepareSockets()
		{
			if (passive)
			{
				WriteCommand("PASV");
				WaitResponse(227);
				IPEndPoint point = ParsePasvResponse(response);
				// Only CERN and SOCKS proxies carry the data connection. With the command-level
				// proxy types, the data connection goes straight to the address from the PASV
				// reply.
				if (proxy.Type == ProxyType.CERN_PROXY ||
					proxy.Type == ProxyType.SOCKS4_PROXY ||
					proxy.Type == ProxyType.SOCKS5_PROXY)
				{
					socketData.Connect(point.Address.ToString(), point.Port, proxy);
				}
				else
				{
					socketData.Connect(point.Address.ToString(), point.Port, null);
				}
			}
			else
			{
				// The listener takes the control connection's local endpoint, so PORT advertises
				// the local address the control connection already uses. Listen(1) leaves room for
				// the single data connection.
				socketListen.Bind(socketControl.LocalEndPoint);
				socketListen.Listen(1);
				WriteCommand("PORT {0}", FormatPortCommand(socketListen.LocalEndPoint));
				WaitResponse(200);
			}
		}

		private void CloseSockets()
		{
			socketListen.Close();
			socketData.Close();
			socketControl.Close();
		}
	}
}

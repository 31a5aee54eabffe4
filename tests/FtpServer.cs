using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using Velnetor.Net.Ftp;
using Velnetor.Net.Sockets;
using Xunit;

namespace Velnetor.Tests
{
	/// <summary>
	/// A real ftp server, pyftpdlib under Debian's python3, on 127.0.0.1 and a free port, serving a
	/// fresh temporary root that holds a file and a directory.  Local holds the tests' local files.
	/// </summary>
	public class FtpServer : IDisposable
	{
		public const String User = "tester";
		public const String Password = "secret";
		public readonly int Port = FreePort();
		public readonly String Root = NewDirectory();
		public readonly String Local = NewDirectory();
		private readonly Process process;

		public FtpServer()
		{
			File.WriteAllText(Path.Combine(Root, "hello.txt"), "hello, world\n");
			Directory.CreateDirectory(Path.Combine(Root, "docs"));
			process = Start("/usr/bin/python3", String.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1} -u {2} -P {3}", Port, Root, User, Password), Port);
		}

		/// <summary>
		/// A client logged in to this server.
		/// </summary>
		public FtpClient Connect()
		{
			FtpClient ftp = NewClient();
			ftp.Connect("127.0.0.1", Port, User, Password);
			return ftp;
		}

		public void Dispose()
		{
			Stop(process);
			Directory.Delete(Root, true);
			Directory.Delete(Local, true);
		}

		/// <summary>
		/// Makes a client behind the license check: the fields that FtpClient's constructor sets,
		/// without the license.
		/// </summary>
		public static FtpClient NewClient()
		{
			FtpClient ftp = (FtpClient)FormatterServices.GetUninitializedObject(typeof(FtpClient));
			Set(ftp, "proxy", new ProxyInfo());
			Set(ftp, "socketControl", new ProxySocket());
			Set(ftp, "socketData", new ProxySocket());
			Set(ftp, "socketListen", new ProxySocket());
			Set(ftp, "binary", true);
			Set(ftp, "passive", true);
			return ftp;
		}

		private static void Set(FtpClient ftp, String field, object value)
		{
			typeof(FtpClient).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(ftp, value);
		}

		/// <summary>
		/// A scripted ftp peer for one connection on 127.0.0.1 and a free port.  It greets with 220,
		/// records each command and answers it with the reply given for its first word, until the
		/// client closes.
		/// </summary>
		public static Thread Peer(IDictionary<String, String> replies, List<String> received, out int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread peer = new Thread(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					listener.Stop();
					StreamReader reader = new StreamReader(client.GetStream());
					StreamWriter writer = new StreamWriter(client.GetStream());
					writer.AutoFlush = true;
					writer.Write("220 ready\r\n");
					String line;
					while ((line = reader.ReadLine()) != null)
					{
						received.Add(line);
						writer.Write(replies[line.Split(' ')[0]] + "\r\n");
					}
				}
			});
			peer.IsBackground = true;
			peer.Start();
			return peer;
		}

		public static String NewDirectory()
		{
			String path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(path);
			return path;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Starts a server and waits until it takes connections on the port.
		/// </summary>
		public static Process Start(String file, String arguments, int port)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			Process process = Process.Start(info);
			process.OutputDataReceived += delegate {};
			process.ErrorDataReceived += delegate {};
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			for (int i = 0; i < 100; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", port).Close();
					return process;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			Stop(process);
			throw new InvalidOperationException(file + " did not start");
		}

		public static void Stop(Process process)
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
		}
	}

	[CollectionDefinition("ftp")]
	public class FtpCollection : ICollectionFixture<FtpServer>
	{
	}
}

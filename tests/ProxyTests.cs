using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Velnetor.Net.Ftp;
using Velnetor.Net.Sockets;
using Xunit;

namespace Velnetor.Tests
{
	/// <summary>
	/// danted (SOCKS 4 and 5) and tinyproxy (http CONNECT) on 127.0.0.1 and free ports.  Tunnels
	/// counts the connections they have opened, as their logs tell.
	/// </summary>
	public class Proxies : IDisposable
	{
		public readonly int SocksPort = FtpServer.FreePort();
		public readonly int HttpPort = FtpServer.FreePort();
		private readonly String directory = FtpServer.NewDirectory();
		private readonly Process socks;
		private readonly Process http;
		private int tunnels = 0;

		public Proxies()
		{
			String dante = Path.Combine(directory, "danted.conf");
			File.WriteAllText(dante, String.Format("logoutput: stderr\ninternal: 127.0.0.1 port = {0}\nexternal: 127.0.0.1\n" +
				"socksmethod: none\nclientmethod: none\nclient pass {{ from: 127.0.0.0/8 to: 0.0.0.0/0 }}\n" +
				"socks pass {{ from: 127.0.0.0/8 to: 127.0.0.0/8 log: connect }}\n", SocksPort));
			socks = FtpServer.Start("/usr/sbin/danted", String.Format("-f {0} -p {1}/danted.pid", dante, directory), SocksPort);
			String tiny = Path.Combine(directory, "tinyproxy.conf");
			File.WriteAllText(tiny, String.Format("Port {0}\nListen 127.0.0.1\nTimeout 60\nAllow 127.0.0.1\n", HttpPort));
			http = FtpServer.Start("/usr/bin/tinyproxy", "-d -c " + tiny, HttpPort);
			socks.ErrorDataReceived += (sender, e) => Count(e.Data, "tcp/connect [");
			http.OutputDataReceived += (sender, e) => Count(e.Data, "): CONNECT ");
		}

		private void Count(String line, String mark)
		{
			if (line != null && line.Contains(mark))
				Interlocked.Increment(ref tunnels);
		}

		public int Tunnels
		{
			get { return tunnels; }
		}

		public ProxyInfo Info(ProxyType type)
		{
			ProxyInfo proxy = new ProxyInfo();
			proxy.Type = type;
			proxy.Host = "127.0.0.1";
			proxy.Port = (type == ProxyType.CERN_PROXY) ? HttpPort : SocksPort;
			return proxy;
		}

		public void Dispose()
		{
			FtpServer.Stop(socks);
			FtpServer.Stop(http);
			Directory.Delete(directory, true);
		}
	}

	[Collection("ftp")]
	public class ProxyTests : IClassFixture<Proxies>
	{
		private readonly FtpServer server;
		private readonly Proxies proxies;

		public ProxyTests(FtpServer server, Proxies proxies)
		{
			this.server = server;
			this.proxies = proxies;
		}

		[Theory]
		[InlineData(ProxyType.CERN_PROXY)]
		[InlineData(ProxyType.SOCKS4_PROXY)]
		[InlineData(ProxyType.SOCKS5_PROXY)]
		public void ConnectAndGetListGoThroughTheProxy(ProxyType type)
		{
			int before = proxies.Tunnels;
			FtpClient ftp = FtpServer.NewClient();
			ftp.Proxy = proxies.Info(type);
			ftp.Connect("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password);
			ArrayList list = ftp.GetList(null);
			ftp.Disconnect();
			Assert.Contains(list.ToArray(), info => ((FtpFileInfo)info).Name == "hello.txt");

			// The control connection and the data connection each take a tunnel.
			for (int i = 0; i < 50 && proxies.Tunnels < before + 2; i++)
				Thread.Sleep(100);
			Assert.Equal(before + 2, proxies.Tunnels);
		}

		[Theory]
		[InlineData(ProxyType.USER_PROXY, "USER tester@ftp.example:21")]
		[InlineData(ProxyType.SITE_PROXY, "SITE ftp.example", "USER tester")]
		[InlineData(ProxyType.OPEN_PROXY, "OPEN ftp.example", "USER tester")]
		public void FtpProxiesAreToldTheHostInACommand(ProxyType type, params String[] commands)
		{
			// A scripted peer stands as the ftp proxy and records what the client sends it.
			Dictionary<String, String> replies = new Dictionary<String, String>();
			replies["SITE"] = replies["OPEN"] = "220 ftp.example ready";
			replies["USER"] = "331 password please";
			replies["PASS"] = "230 logged in";
			List<String> received = new List<String>();
			int port;
			Thread peer = FtpServer.Peer(replies, received, out port);

			FtpClient ftp = FtpServer.NewClient();
			ftp.Proxy = proxies.Info(type);
			ftp.Proxy.Port = port;
			ftp.Connect("ftp.example", 21, FtpServer.User, FtpServer.Password);
			ftp.Disconnect();
			peer.Join();
			Assert.Equal(commands.Concat(new[] { "PASS " + FtpServer.Password }), received);
		}

		[Fact]
		public void ARefusedTargetGivesProxyException()
		{
			FtpClient ftp = FtpServer.NewClient();
			ftp.Proxy = proxies.Info(ProxyType.SOCKS5_PROXY);
			ProxyException e = Assert.Throws<ProxyException>(() => ftp.Connect("127.0.0.1", FtpServer.FreePort(), FtpServer.User, FtpServer.Password));
			Assert.Equal(ProxyStatus.Refused, e.Status);
			Assert.False(ftp.Connected);
		}
	}
}

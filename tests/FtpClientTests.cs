using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Velnetor.Net.Ftp;
using Xunit;

namespace Velnetor.Tests
{
	[Collection("ftp")]
	public class FtpClientTests
	{
		private readonly FtpServer server;

		public FtpClientTests(FtpServer server)
		{
			this.server = server;
		}

		private String LocalFile(byte[] data)
		{
			String path = Path.Combine(server.Local, Path.GetRandomFileName());
			File.WriteAllBytes(path, data);
			return path;
		}

		[Fact]
		public void ConnectLogsInAndDisconnectLogsOut()
		{
			FtpClient ftp = server.Connect();
			Assert.True(ftp.Connected);
			ftp.Disconnect();
			Assert.False(ftp.Connected);

			FtpException e = Assert.Throws<FtpException>(() => ftp.Connect("127.0.0.1", server.Port, FtpServer.User, "wrong"));
			Assert.Equal(FtpStatus.ProtocolError, e.Status);
			Assert.Equal(530, e.Response.Code);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void GetListGivesNamesTypesAndSizes(bool passive)
		{
			FtpClient ftp = server.Connect();
			ftp.Passive = passive;
			ArrayList list = ftp.GetList(null);
			ftp.Disconnect();

			FtpFileInfo file = null, directory = null;
			foreach (FtpFileInfo info in list)
			{
				if (info.Name == "hello.txt") file = info;
				if (info.Name == "docs") directory = info;
			}
			Assert.Equal(FtpEntry.File, file.Type);
			Assert.Equal(13, file.Size);
			Assert.Equal(FtpEntry.Directory, directory.Type);
		}

		[Fact]
		public void PutFileGetFileAndAppendFileMoveTheBytes()
		{
			byte[] data = new byte[10000];
			new Random(1).NextBytes(data);
			String local = LocalFile(data), back = LocalFile(new byte[0]);
			FtpClient ftp = server.Connect();
			long progress = 0;
			ftp.Progress += (sender, total) => progress = total;

			ftp.PutFile(local, "transfer.bin");
			Assert.Equal(data.Length, progress);
			ftp.GetFile("transfer.bin", back, 0);
			Assert.Equal(data, File.ReadAllBytes(back));
			ftp.AppendFile(local, "transfer.bin");
			ftp.Disconnect();

			byte[] appended = File.ReadAllBytes(Path.Combine(server.Root, "transfer.bin"));
			Assert.Equal(2 * data.Length, appended.Length);
			Assert.Equal(data, new ArraySegment<byte>(appended, data.Length, data.Length));
		}

		[Fact]
		public void RenameDeleteSizeAndDateOfAFile()
		{
			FtpClient ftp = server.Connect();
			// SIZE is refused in ASCII mode, so it is asked after a binary transfer.
			ftp.PutFile(LocalFile(new byte[321]), "facts.bin");
			Assert.Equal(321, ftp.GetFileSize("facts.bin"));
			DateTime written = File.GetLastWriteTimeUtc(Path.Combine(server.Root, "facts.bin"));
			Assert.Equal(written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond)), ftp.GetFileDate("facts.bin"));

			ftp.RenameFile("facts.bin", "renamed.bin");
			Assert.True(File.Exists(Path.Combine(server.Root, "renamed.bin")));
			ftp.DeleteFile("renamed.bin");
			Assert.False(File.Exists(Path.Combine(server.Root, "renamed.bin")));
			ftp.Disconnect();
		}

		[Fact]
		public void DirectoriesAreCreatedEnteredLeftAndDeleted()
		{
			FtpClient ftp = server.Connect();
			ftp.CreateDirectory("made");
			ftp.ChangeDirectory("made");
			Assert.Equal("/made", ftp.GetCurrentDirectory());
			ftp.ChangeDirectory("..");
			Assert.Equal("/", ftp.GetCurrentDirectory());
			ftp.DeleteDirectory("made");
			ftp.Disconnect();
			Assert.False(Directory.Exists(Path.Combine(server.Root, "made")));
		}

		[Fact]
		public void TraceSeesCommandsAndRepliesWithThePasswordMasked()
		{
			FtpClient ftp = FtpServer.NewClient();
			List<String> trace = new List<String>();
			ftp.Trace += (sender, message) => trace.Add(message);
			ftp.Connect("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password);
			ftp.Disconnect();

			Assert.Equal("USER " + FtpServer.User, trace[1]);
			Assert.Equal("PASS ****", trace[3]);
			Assert.StartsWith("230", trace[4]);
			Assert.DoesNotContain(trace, message => message.Contains(FtpServer.Password));
		}

		[Fact]
		public void AbortWithNoTransferTakesTheServersReply()
		{
			FtpClient ftp = server.Connect();
			String last = null;
			ftp.Trace += (sender, message) => last = message;
			ftp.Abort();
			ftp.Disconnect();
			Assert.StartsWith("225", last);
		}

		[Fact]
		public void BeginAndEndRunThroughTheCallbackAndRethrow()
		{
			FtpClient ftp = server.Connect();
			IAsyncResult result = null;
			AutoResetEvent done = new AutoResetEvent(false);
			AsyncCallback callback = r => { result = r; done.Set(); };

			ftp.BeginGetCurrentDirectory(callback, null);
			Assert.True(done.WaitOne(10000));
			Assert.Equal("/", ftp.EndGetCurrentDirectory(result));

			ftp.BeginDeleteFile("missing.txt", callback, null);
			Assert.True(done.WaitOne(10000));
			Assert.Equal(550, Assert.Throws<FtpException>(() => ftp.EndDeleteFile(result)).Response.Code);
			ftp.Disconnect();
		}

		[Fact]
		public void SendCommandAndReadResponseStayInStep()
		{
			FtpClient ftp = server.Connect();
			ftp.SendCommand("NOOP");
			Assert.Equal(200, ftp.ReadResponse().Code);
			// FEAT's reply spans several lines; ReadResponse reads them all and gives the last.
			ftp.SendCommand("FEAT");
			FtpResponse feat = ftp.ReadResponse();
			Assert.Equal(211, feat.Code);
			Assert.False(feat.Dash);
			ftp.SendCommand("NOOP");
			Assert.Equal(200, ftp.ReadResponse().Code);
			ftp.Disconnect();
		}

		[Fact]
		public void ARefusedActiveListingThrowsTheServersReply()
		{
			// The scripted server opens no data connection for a refused LIST, and answers PORT
			// with a bare code.
			Dictionary<String, String> replies = new Dictionary<String, String>();
			replies["USER"] = "331 password please";
			replies["PASS"] = "230 logged in";
			replies["TYPE"] = "200 type set";
			replies["PORT"] = "200";
			replies["LIST"] = "550 no such directory";
			int port;
			Thread peer = FtpServer.Peer(replies, new List<String>(), out port);
			FtpClient ftp = FtpServer.NewClient();
			ftp.Connect("127.0.0.1", port, FtpServer.User, FtpServer.Password);
			ftp.Passive = false;
			IAsyncResult result = null;
			AutoResetEvent done = new AutoResetEvent(false);
			ftp.BeginGetList("missing", r => { result = r; done.Set(); }, null);

			Assert.True(done.WaitOne(10000));
			Assert.Equal(550, Assert.Throws<FtpException>(() => ftp.EndGetList(result)).Response.Code);
			ftp.Disconnect();
			peer.Join();
		}

		[Fact]
		public void GetFileWithARestartOffsetCompletesThePartialFile()
		{
			byte[] data = new byte[10000];
			new Random(2).NextBytes(data);
			File.WriteAllBytes(Path.Combine(server.Root, "resume.bin"), data);
			String local = LocalFile(data.Take(4000).ToArray());

			FtpClient ftp = server.Connect();
			ftp.GetFile("resume.bin", local, 4000);
			ftp.Disconnect();
			Assert.Equal(data, File.ReadAllBytes(local));
		}

		[Fact]
		public void CallsWhenNotConnectedFail()
		{
			FtpException e = Assert.Throws<FtpException>(() => FtpServer.NewClient().GetCurrentDirectory());
			Assert.Equal(FtpStatus.NotConnected, e.Status);
			Assert.Equal("The client is not connected to an FTP server.", e.Message);
		}

		[Fact]
		public void ParseReadsUnixAndDosLines()
		{
			FtpFileInfo file = FtpFileInfo.Parse("-rw-r--r--    1 owner    group          62 Oct 13  2001 bla.txt");
			Assert.Equal(FtpEntry.File, file.Type);
			Assert.Equal("bla.txt", file.Name);
			Assert.Equal(62, file.Size);
			Assert.Equal(new DateTime(2001, 10, 13), file.Date);

			FtpFileInfo link = FtpFileInfo.Parse("lrwxrwxrwx    1 owner    group           7 Jul 12 12:25 lib -> usr/lib");
			Assert.Equal(FtpEntry.Link, link.Type);
			Assert.Equal("lib", link.Name);
			Assert.Equal("usr/lib", link.Source);

			FtpFileInfo directory = FtpFileInfo.Parse("03-06-20  12:03PM       <DIR>          SysReserved");
			Assert.Equal(FtpEntry.Directory, directory.Type);
			Assert.Equal("SysReserved", directory.Name);

			FtpFileInfo dos = FtpFileInfo.Parse("10-01-01  08:23AM                   87 welcome.htm");
			Assert.Equal(FtpEntry.File, dos.Type);
			Assert.Equal(87, dos.Size);
			Assert.Equal(new DateTime(2001, 10, 1, 8, 23, 0), dos.Date);

			Assert.Null(FtpFileInfo.Parse("total 12"));
		}
	}
}

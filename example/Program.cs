using System;
using Velnetor.Net.Ftp;

namespace Velnetor.Example
{
	/// <summary>
	/// Lists the current directory of an ftp server: Example.exe host port user password
	/// </summary>
	class Program
	{
		static int Main(String[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: Example.exe host port user password");
				return 2;
			}
			try
			{
				using (FtpClient ftp = new FtpClient())
				{
					ftp.Connect(args[0], Convert.ToInt32(args[1]), args[2], args[3]);
					foreach (FtpFileInfo info in ftp.GetList(null))
					{
						Console.WriteLine(info.Name);
					}
					ftp.Disconnect();
				}
				return 0;
			}
			catch (Exception e)
			{
				// Without a license the constructor shows a warning and throws LicenseException.
				Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
				return 1;
			}
		}
	}
}

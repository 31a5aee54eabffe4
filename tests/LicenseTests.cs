using System;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Velnetor.Net.Ftp;
using Velnetor.Utils;
using Xunit;

namespace Velnetor.Tests
{
	public class LicenseTests
	{
		/// <summary>
		/// Hands the license extractor a saved key, as a runtime context does.
		/// </summary>
		private class SavedKeyContext : LicenseContext
		{
			private readonly String key;

			public SavedKeyContext(String key)
			{
				this.key = key;
			}

			public override LicenseUsageMode UsageMode
			{
				get { return LicenseUsageMode.Runtime; }
			}

			public override String GetSavedLicenseKey(Type type, Assembly resourceAssembly)
			{
				return key;
			}
		}

		/// <summary>
		/// Runs the call, closes the warning it shows as a user would, and returns the warning's
		/// text (Mono's message box keeps it in msgbox_text).
		/// </summary>
		private static String Warning(Action call)
		{
			String text = null;
			Thread closer = new Thread(() =>
			{
				for (int i = 0; i < 300 && text == null; i++)
				{
					Thread.Sleep(100);
					if (Application.OpenForms.Count > 0)
					{
						Form box = Application.OpenForms[0];
						text = (String)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
						box.Invoke(new MethodInvoker(box.Close));
					}
				}
			});
			closer.Start();
			call();
			closer.Join();
			return text;
		}

		[Fact]
		public void NewFtpClientWarnsAndThrowsWithoutALicense()
		{
			String text = Warning(() => Assert.Throws<LicenseException>(() => new FtpClient()));
			Assert.Equal("No valid license was found for Velnetor.Net.Ftp.FtpClient.", text);
		}

		[Fact]
		public void GetLicenseRefusesAnExpiredTrialAndABadSignature()
		{
			LicensePacket trial = new LicensePacket();
			trial.ProductName = "Trial";
			trial.ExpirationDate = DateTime.Now.AddDays(-1);

			LicensePacket signed = new LicensePacket();
			signed.ProductName = "Signed";
			signed.AssemblyName = "Velnetor.Net.Ftp";
			signed.SerialNumber = "0001";
			signed.ExpirationDate = DateTime.Now.AddYears(1);
			using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
			{
				signed.SignData(Convert.ToBase64String(Encoding.ASCII.GetBytes(key.ToXmlString(true))));
			}
			LicensePacket read = LicensePacket.Parse(signed.LicenseKey);
			Assert.Equal(signed.SerialNumber, read.SerialNumber);
			Assert.Equal(signed.DataSignature, read.DataSignature);
			Assert.Equal(signed.ExpirationDate, read.ExpirationDate);

			LicenseExtractor extractor = new LicenseExtractor();
			License license = null;
			Assert.Equal("The trial license for Trial has expired.",
				Warning(() => license = extractor.GetLicense(new SavedKeyContext(trial.LicenseKey), typeof(FtpClient), null, false)));
			Assert.Null(license);
			Assert.Equal("The license for Signed does not contain a valid signature.",
				Warning(() => license = extractor.GetLicense(new SavedKeyContext(signed.LicenseKey), typeof(FtpClient), null, false)));
			Assert.Null(license);
		}
	}
}

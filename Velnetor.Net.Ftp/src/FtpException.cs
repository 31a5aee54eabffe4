using System;
using System.Text;
using System.Resources;
using System.Reflection;

namespace Velnetor.Net.Ftp
{
	/// <summary>
	/// Generic Ftp exception.
	/// </summary>
	public class FtpException : ApplicationException
	{
		private FtpStatus status = FtpStatus.UnknownError;
		private FtpResponse response = null;

		/// <summary>
		/// Constructs a new exception based on an Ftp response.
		/// </summary>
		public FtpException(FtpResponse response) : base(FormatMessage(FtpStatus.ProtocolError))
		{
			status = FtpStatus.ProtocolError;
			this.response = response;
		}

		/// <summary>
		/// Constructs a new exception based on a status enum and some additional status data.
		/// </summary>
		public FtpException(FtpStatus status, params object[] data) : base(FormatMessage(status, data))
		{
			this.status = status;
		}

		/// <summary>
		/// Constructs a new exception based on a status enum, extra data, and an inner exception.
		/// </summary>
		public FtpException(FtpStatus status, Exception innerException, params object[] data) : base(FormatMessage(status, data), innerException)
		{
			this.status = status;
		}

		/// <summary>
		/// Gets this exceptions status.
		/// </summary>
		public FtpStatus Status
		{
			get { return status; }
		}

		/// <summary>
		/// Gets the response that caused this exception.  This will only be non-null 
		/// when status is FtpStatus.ProtocolError.
		/// </summary>
		public FtpResponse Response
		{
			get { return response; }
		}

		/// <summary>
		/// The message is looked up by status name in the Strings resource, and data fills its
		/// placeholders. A status with no entry falls back to the UnknownError text.
		/// </summary>
		private static String FormatMessage(FtpStatus status, params object[] data)
		{
			// A new ResourceManager is built for every exception.
			ResourceManager rm = new ResourceManager("Velnetor.Net.Ftp.Strings", Assembly.GetExecutingAssembly());
			String message = rm.GetString(status.ToString());
			if (message != null)
			{
				if (data != null)
				{
					return String.Format(message, data);
				}
				else
				{
					return message;
				}
			}
			else
			{
				return rm.GetString("UnknownError");
			}
		} 
	}
}

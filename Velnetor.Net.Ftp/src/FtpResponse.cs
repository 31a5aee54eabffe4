/*
 * Splits one FTP reply line into its three-digit code, a flag for a dash after the code (which in
 * FTP marks a multi-line reply), and the text after the fourth character.
 */
using System;

namespace Velnetor.Net.Ftp
{
    public class FtpResponse
    {
        public FtpResponse(string response)
        {
            // Shorter lines keep the defaults: code 0, null text, no dash.
            if (response.Length >= 3)
            {
                try
                {
                    // A bare code reads as one followed by a space and no text.
                    response = response.PadRight(4);
                    dash = (response.Substring(3, 1) == "-");
                    // A non-numeric prefix throws FormatException, leaving code 0 and text null,
                    // though dash is already set.
                    code = Convert.ToInt32(response.Substring(0, 3));
                    // For example, "230-Welcome" gives code 230, Dash true and text "Welcome".
                    text = response.Substring(4);
                }
                catch (FormatException) { }
            }
        }

        private int code = 0;
        public int Code
        {
            get { return code; }
        }

        private string text = null;
        public string Text
        {
            get { return text; }
        }

        private bool dash = false;
        public bool Dash
        {
            get { return dash; }
        }
    }
}

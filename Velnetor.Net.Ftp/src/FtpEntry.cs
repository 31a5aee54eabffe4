namespace Velnetor.Net.Ftp
{
    /// <summary>
    /// Type of directory/file entry.
    /// </summary>
    public enum FtpEntry
    {
        /// <summary>
        /// Unknown entry.
        /// </summary>
        Unknown,

        /// <summary>
        /// This is a normal file.
        /// </summary>
        File, 
        
        /// <summary>
        /// This is a directory.
        /// </summary>
        Directory,

        /// <summary>
        /// This is a link. Use FtpFileInfo.Source to determine its source.
        /// </summary>
        Link
    }

    /// <summary>
    /// Status value returned by exceptions classes.
    /// </summary>
    public enum FtpStatus
    {
        /// <summary>
        /// An unknown error occurred.
        /// </summary>
        UnknownError, 

        /// <summary>
        /// The socket is not connected.
        /// </summary>
        NotConnected, 

        /// <summary>
        /// The remote host didn't respond properly.
        /// </summary>
        ProtocolError,

        /// <summary>
        /// The caller violated the protocol (sending data when it shouldn't).
        /// </summary>
        ProtocolViolation,
    }
}

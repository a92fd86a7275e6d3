namespace com.soldanix.myHD.encoding
{
	using System;
	using System.Xml.Serialization;

	using com.soldanix.common;
	

	/// <summary>
	/// Exception thrown when a SageTV MyHD encoding error occurs.
	/// </summary>
    /// 
    /// <remarks>
    /// This exception derives from SoldanixException.
    /// </remarks>
	[Serializable]
	public abstract class SageTVMyHDException : SoldanixException
	{
		/// <summary>
		///  Default constructor
		/// </summary>
		public SageTVMyHDException() : base()
		{

		}

		/// <summary>
		/// Initializes a new instance of the SageTVMyHDException class
		/// with a specified error message.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		public SageTVMyHDException(string message) : base(message)
		{
		}

		/// <summary>
		/// Provides constructor overload for inheriting classes to use
		/// in their constructors.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		///<param name="innerException">
		/// The Exception instance that caused the current exception.
		/// </param>
		/// <remarks>
		/// This constructor is used to chain exceptions.
		/// </remarks>
		public SageTVMyHDException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}


    /// <summary>
    /// Exception thrown when the path to a file cannot be correctly
    /// constructed.
    /// </summary>
    /// 
    /// <remarks>
    /// This exception derives from SageTVMyHDException.
    /// </remarks>
    [Serializable]
    public class UndefinedFilePathException : SageTVMyHDException
    {

		private string _path = null;
        public UndefinedFilePathException() : base()
        {
        }

        public UndefinedFilePathException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is "Expected " followed by the given path.
        /// </summary>
        public UndefinedFilePathException(string path) : base("Expected " + path)
        {
			_path = path;
        }

    }

	/// <summary>
	/// Exception thrown when the SageTV MyHD filter is unable
	/// to find the MyHD recording filename.
	/// </summary>
	/// 
	/// <remarks>
	/// This exception derives from SageTVMyHDException.
	/// </remarks>
	[Serializable]
	public class UnableToFindMyHDRecordingFileException : SageTVMyHDException
	{
		public UnableToFindMyHDRecordingFileException() : base()
		{

		}

		public UnableToFindMyHDRecordingFileException(string message) : base(message)
		{

		}

		public UnableToFindMyHDRecordingFileException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Exception thrown when the SageTV MyHD filter is unable to
	/// establish a hard link.
	/// </summary>
	/// 
	/// <remarks>
	/// This exception derives from SageTVMyHDException.
	/// </remarks>
	[Serializable]
	public class UnableToEstablishHardLinkException : SageTVMyHDException
	{
		public UnableToEstablishHardLinkException() : base()
		{

		}

		public UnableToEstablishHardLinkException(string message) : base(message)
		{

		}

		public UnableToEstablishHardLinkException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// errorCode is the Win32 error from Marshal.GetLastWin32Error.
		/// </summary>
		public UnableToEstablishHardLinkException(int errorCode) : base("Unable to establish hard link: Error code = " + errorCode)
		{
		}
	}

	/// <summary>
	/// Exception thrown when the SageTV MyHD filter is unable to
	/// establish a DOS drive mapping.
	/// </summary>
	/// 
	/// <remarks>
	/// This exception derives from SageTVMyHDException.
	/// </remarks>
	[Serializable]
	public class UnableToEstablishDriveMappingException : SageTVMyHDException
	{
		public UnableToEstablishDriveMappingException() : base()
		{

		}

		public UnableToEstablishDriveMappingException(string message) : base(message)
		{

		}

		public UnableToEstablishDriveMappingException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// errorCode is the Win32 error left by the failed drive definition.
		/// </summary>
		public UnableToEstablishDriveMappingException(int errorCode) : base("Unable to establish drive mapping: Error code = " + errorCode)
		{
		}
	}

	/// <summary>
	/// Exception thrown when the SageTV MyHD filter is told to send
	/// a command that is not defined in the MessageCode enumeration.
	/// </summary>
	/// 
	/// <remarks>
	/// This exception derives from SageTVMyHDException.
	/// </remarks>
	[Serializable]
	public class UnknownMyHDCommand : SageTVMyHDException
	{
		public UnknownMyHDCommand() : base()
		{

		}

		public UnknownMyHDCommand(string message) : base(message)
		{

		}

		public UnknownMyHDCommand(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

}

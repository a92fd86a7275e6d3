using System;
using com.soldanix.common;

namespace com.soldanix.sagetv.encoding
{
	/// <summary>
	/// SageTV Encoding related exceptions derive from this class.
	/// </summary>
	[Serializable]
	public abstract class SageTVEncodingException : SoldanixException
	{
		/// <summary>
		/// Instances a new instance of SageTVEncodingException.
		/// </summary>
		public SageTVEncodingException() : base() 
		{
		}
		
		/// <summary>
		/// Instances a new instance of SageTVEncodingException with
		/// the specified message.
		/// </summary>
		public SageTVEncodingException(string message) : base(message)
		{
		}

		/// <summary>
		/// Instances a new instance of SageTVEncodingException with
		/// the specified message and inner exception.
		/// </summary>
		public SageTVEncodingException(string message, Exception innerException) : base(message, innerException) 
		{
		}
	}
}

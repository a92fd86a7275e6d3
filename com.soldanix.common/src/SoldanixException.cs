/*
 * Abstract serializable base exception deriving from ApplicationException; its three constructors
 * pass the message and inner exception straight to the base class.
 */
namespace com.soldanix.common
{
	#region Imported Namespaces
	using System;
	#endregion
	
	[Serializable]
	public abstract class SoldanixException : ApplicationException {

		#region Constructors
		public SoldanixException() : base() {}
		public SoldanixException(string message) : base(message) {}
		public SoldanixException(string message, Exception innerException) : base(message, innerException) {}
		#endregion
	}
}

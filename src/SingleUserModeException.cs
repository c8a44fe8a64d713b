/*
 * Exception raised when a database cannot be put into single-user mode; it adds nothing beyond
 * ApplicationException's three usual constructors.
 */
namespace valdelin.ds
{
	using System;

	/// <summary>
	/// Summary description for SingleUserModeException.
	/// </summary>
	public class SingleUserModeException : ApplicationException
	{
		#region Constructors
		public SingleUserModeException() 
			: base(){}
		public SingleUserModeException(string message) 
			: base(message) {}
		public SingleUserModeException(string message, Exception inner)
			: base(message, inner) { }
		#endregion
	}
}

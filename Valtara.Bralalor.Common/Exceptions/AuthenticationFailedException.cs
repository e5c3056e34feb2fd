using System;

namespace Valtara.Bralalor.Common.Exceptions
{
	/// <summary>
	/// Raised when the token endpoint refuses to issue a token.
	/// </summary>
	public class AuthenticationFailedException : Exception
	{
		public AuthenticationFailedException(string message) : base(message)
		{
		}
	}
}

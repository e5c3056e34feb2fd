/*
 * Immutable pair of a bearer token string and the time after which callers treat it as expired.
 */
using System;

namespace Valtara.Bralalor.Common
{
	public class Token
	{
		public Token(string value, DateTime expirationDate)
		{
			this.Value = value;
			this.ExpirationDate = expirationDate;
		}

		public string Value { get; }

		public DateTime ExpirationDate { get; }
	}
}

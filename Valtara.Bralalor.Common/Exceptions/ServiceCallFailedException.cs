using System;
using System.Net;

namespace Valtara.Bralalor.Common.Exceptions
{
	/// <summary>
	/// Raised when a service call fails: a failed status, kept with its reason and body, or an
	/// answer that could not be read.
	/// </summary>
	public class ServiceCallFailedException : Exception
	{
		public ServiceCallFailedException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public ServiceCallFailedException(HttpStatusCode statusCode, string reasonPhrase, string content)
			: base($"Service call failed with status {(int)statusCode} {statusCode} ({reasonPhrase}): {content}")
		{
			this.StatusCode = statusCode;
			this.ReasonPhrase = reasonPhrase;
			this.Content = content;
		}

		public HttpStatusCode StatusCode { get; }

		public string ReasonPhrase { get; }

		public string Content { get; }
	}
}

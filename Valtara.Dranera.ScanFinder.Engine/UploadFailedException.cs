/*
 * Custom exception type with the standard empty, message, and message-plus-inner-exception
 * constructors, adding no members.
 */
using System;

namespace Valtara.Dranera.ScanFinder.Engine
{
    public class UploadFailedException : Exception
    {
        public UploadFailedException() { }

        public UploadFailedException(string message) : base(message) { }

        public UploadFailedException(string message, Exception innerException) : base(message, innerException) { }
    }
}

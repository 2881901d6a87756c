/*
 * Internal exception type carrying a message and the underlying exception that caused it.
 */
using System;

namespace SyroRex
{
    internal class CustomException : Exception
    {
        /// <summary>
        /// Both arguments go to the base Exception, which exposes them as Message and
        /// InnerException.
        /// </summary>
        public CustomException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}

/*
 * Exception that carries an RpcStatusCodes value, which RpcImplementation.Run catches and copies
 * into the reply envelope's StatusCode. The constructors differ only in how the exception text is
 * built.
 */
using System;

namespace Elravo.Comm.Rpc
{
    /// <summary>
    /// Ends the processing of a request: the reply carries the status code.
    /// </summary>
    public class AbortProcessingException : Exception
    {
        public RpcStatusCodes StatusCode { get; private set; }

        /// <summary>
        /// The exception text defaults to the name of the status code.
        /// </summary>
        public AbortProcessingException(RpcStatusCodes aStatusCode)
            : this(aStatusCode, aStatusCode.ToString())
        {
        }

        public AbortProcessingException(RpcStatusCodes aStatusCode, string aMessage)
            : base(aMessage)
        {
            StatusCode = aStatusCode;
        }

        public AbortProcessingException(RpcStatusCodes aStatusCode, string aFormat, params object[] aArgs)
            : this(aStatusCode, string.Format(aFormat, aArgs))
        {
        }
    }
}

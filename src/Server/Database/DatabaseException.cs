/*
 * Exception type that carries only a message text, handed to Exception.
 */
using System;

namespace Elravo.Server.Server.Database
{
    public class DatabaseException : Exception
    {
        public DatabaseException(string aMessage)
            : base(aMessage)
        {
        }
    }
}

/*
 * Holds two fixed server-side values: a string constant and a read-only GUID.
 */
using System;

namespace Elravo.Server.Server
{
    public static class ServerConsts
    {
        public const string UserRecord = "UserRec";

        public static readonly Guid ServerGuidPropGuid = new Guid("9394E2AF-AB54-46F3-A2BF-0B6BA57943C0");
    }
}

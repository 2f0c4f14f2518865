/*
 * Holds one static string-to-integer dictionary reachable from anywhere in the assembly.
 */
using System.Collections.Generic;
using System.Linq;

internal class StringSwitchTable
{
    internal static Dictionary<string, int> Lookup;
}

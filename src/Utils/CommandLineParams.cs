/*
 * Parses the command line once in Init into a case-insensitive name-to-value map, which the
 * getters then read. Init builds a fresh dictionary and only then swaps it into the volatile
 * field, so readers on other threads see either the old map or the complete new one. Until Init
 * runs, every lookup falls back to its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elravo.Utils
{
    /// <summary>
    /// Holds the switches of the command line ("-name" or "-name=value", also "--name").
    /// </summary>
    public static class CommandLineParams
    {
        private static volatile Dictionary<string, string> sSwitches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Init(string[] aArgs)
        {
            var lSwitches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (aArgs != null)
            {
                foreach (var lArg in aArgs)
                {
                    // Arguments that do not start with '-' are skipped, as are null and empty
                    // ones.
                    if (string.IsNullOrEmpty(lArg) || lArg[0] != '-')
                    {
                        continue;
                    }

                    // "--port=8080" and "-port=8080" both yield name "port" and value "8080".
                    // "-verbose" yields name "verbose" with an empty value.
                    var lText = lArg.StartsWith("--", StringComparison.Ordinal) ? lArg.Substring(2) : lArg.Substring(1);
                    string lName;
                    string lValue;
                    int lPos = lText.IndexOf('=');
                    if (lPos >= 0)
                    {
                        lName = lText.Substring(0, lPos).Trim();
                        // The value keeps its spaces; only the name is trimmed.
                        lValue = lText.Substring(lPos + 1);
                    }
                    else
                    {
                        lName = lText.Trim();
                        lValue = string.Empty;
                    }

                    // Input such as "-=x" or "--" has no name and is dropped.
                    if (lName.Length == 0)
                    {
                        continue;
                    }

                    // A later duplicate overwrites an earlier one, matching names
                    // case-insensitively.
                    lSwitches[lName] = lValue;
                }
            }

            sSwitches = lSwitches;
        }

        public static bool HasSwitch(string aName)
        {
            return aName != null && sSwitches.ContainsKey(aName);
        }

        public static string GetSwitchValue(string aName, string aDefault = null)
        {
            string lValue;
            if (aName != null && sSwitches.TryGetValue(aName, out lValue))
            {
                return lValue;
            }

            return aDefault;
        }

        public static int GetSwitchValueInt(string aName, int aDefault)
        {
            var lValue = GetSwitchValue(aName);
            int lResult;
            // An empty value, as from "-port" alone, or non-numeric text fails to parse and
            // returns aDefault. " 42 " is trimmed and gives 42.
            if (lValue != null && int.TryParse(lValue.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lResult))
            {
                return lResult;
            }

            return aDefault;
        }
    }
}

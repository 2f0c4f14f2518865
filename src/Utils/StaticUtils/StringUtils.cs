/*
 * String helpers for line breaks, list splitting, semicolon-separated CSV, version strings and
 * SecureString conversion. Each method is static and keeps no state, so calls can come in any
 * order. ConvertVersionToNumbers yields the int arrays that GeneralUtils.CompareVersionNumbers
 * compares. MakeCsvString always writes ';', so its output reads back with ParseCsvString(line,
 * ';'), while DetectCsvSeparator picks the separator for lines from elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Elravo.Utils.StaticUtils
{
    public static class StringUtils
    {
        /// <summary>
        /// Converts every line break (CR LF, CR or LF) to CR LF.
        /// </summary>
        public static string NormalizeNewLines(string aText)
        {
            if (aText == null)
            {
                return null;
            }

            // The 16 extra characters leave room for the growth when lone CR or LF characters
            // become two-character CR LF pairs.
            var lBuilder = new StringBuilder(aText.Length + 16);
            for (int i = 0; i < aText.Length; i++)
            {
                char lChar = aText[i];
                if (lChar == '\r')
                {
                    // The LF of a CR LF pair is skipped here so the pair yields one CR LF, not
                    // two: "a\r\nb" stays as it is and "a\rb" becomes "a\r\nb".
                    if (i + 1 < aText.Length && aText[i + 1] == '\n')
                    {
                        i++;
                    }

                    lBuilder.Append("\r\n");
                }
                else if (lChar == '\n')
                {
                    lBuilder.Append("\r\n");
                }
                else
                {
                    lBuilder.Append(lChar);
                }
            }

            return lBuilder.ToString();
        }

        /// <summary>
        /// Splits the text at each occurrence of the separator string, trims the parts and cleans up the result.
        /// </summary>
        public static string[] SplitAndTrim(this string aText, string aSeparator, TrimmingType aTrim = TrimmingType.Both, CleanupType aCleanup = CleanupType.RemoveEmptyEntries)
        {
            if (aText == null)
            {
                return new string[0];
            }

            string[] lParts;
            // A null or empty separator leaves the whole text as one part, which is still trimmed
            // and cleaned up below.
            if (string.IsNullOrEmpty(aSeparator))
            {
                lParts = new[] { aText };
            }
            else
            {
                // StringSplitOptions.None keeps empty parts so that the cleanup flags alone decide
                // whether they are dropped.
                lParts = aText.Split(new[] { aSeparator }, StringSplitOptions.None);
            }

            var lResult = new List<string>(lParts.Length);
            var lSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var lPart in lParts)
            {
                string lEntry;
                switch (aTrim)
                {
                    case TrimmingType.Start:
                        lEntry = lPart.TrimStart();
                        break;
                    case TrimmingType.End:
                        lEntry = lPart.TrimEnd();
                        break;
                    case TrimmingType.Both:
                    // Overall trims exactly like Both in this method.
                    case TrimmingType.Overall:
                        lEntry = lPart.Trim();
                        break;
                    default:
                        lEntry = lPart;
                        break;
                }

                // Emptiness is tested after trimming, so whitespace-only parts are dropped too: "
                // a ; ;b" split at ";" gives {"a", "b"}.
                if ((aCleanup & CleanupType.RemoveEmptyEntries) != 0 && lEntry.Length == 0)
                {
                    continue;
                }

                // Duplicates are compared ordinally and case-sensitively on the trimmed entry;
                // HashSet.Add returns false for a repeat, so the first occurrence keeps its place.
                if ((aCleanup & CleanupType.Duplicates) != 0 && !lSeen.Add(lEntry))
                {
                    continue;
                }

                lResult.Add(lEntry);
            }

            return lResult.ToArray();
        }

        /// <summary>
        /// Returns the most frequent of ';', ',' and TAB outside quotes (',' when none is found).
        /// </summary>
        public static char DetectCsvSeparator(string aHeaderLine)
        {
            if (string.IsNullOrEmpty(aHeaderLine))
            {
                return ',';
            }

            int lCommas = 0;
            int lSemicolons = 0;
            int lTabs = 0;
            bool lInQuotes = false;
            foreach (char lChar in aHeaderLine)
            {
                if (lChar == '"')
                {
                    // Separators inside quotes are not counted, and a doubled quote toggles twice,
                    // so it has no net effect.
                    lInQuotes = !lInQuotes;
                }
                else if (!lInQuotes)
                {
                    if (lChar == ',')
                    {
                        lCommas++;
                    }
                    else if (lChar == ';')
                    {
                        lSemicolons++;
                    }
                    else if (lChar == '\t')
                    {
                        lTabs++;
                    }
                }
            }

            // Only a strictly higher count replaces the current choice, so ties go to ',' over ';'
            // over TAB: "a;b,c" has one of each and returns ','.
            char lResult = ',';
            int lBest = lCommas;
            if (lSemicolons > lBest)
            {
                lResult = ';';
                lBest = lSemicolons;
            }

            if (lTabs > lBest)
            {
                lResult = '\t';
            }

            return lResult;
        }

        /// <summary>
        /// Splits one CSV line into its fields (quoted fields, doubled quotes inside them).
        /// </summary>
        public static List<string> ParseCsvString(string aLine, char aSeparator)
        {
            var lFields = new List<string>();
            if (aLine == null)
            {
                return lFields;
            }

            var lField = new StringBuilder();
            bool lInQuotes = false;
            // A quote opens a quoted field only as the first character of a field; anywhere else
            // it is kept as a literal character.
            bool lAtFieldStart = true;
            for (int i = 0; i < aLine.Length; i++)
            {
                char lChar = aLine[i];
                if (lInQuotes)
                {
                    if (lChar == '"')
                    {
                        // Inside quotes, a doubled quote stands for one literal quote, and the
                        // second one is skipped.
                        if (i + 1 < aLine.Length && aLine[i + 1] == '"')
                        {
                            lField.Append('"');
                            i++;
                        }
                        else
                        {
                            // After the closing quote, the characters up to the next separator are
                            // appended as they are: "\"a\"b;c" gives {"ab", "c"}.
                            lInQuotes = false;
                        }
                    }
                    else
                    {
                        lField.Append(lChar);
                    }
                }
                else if (lChar == aSeparator)
                {
                    lFields.Add(lField.ToString());
                    lField.Clear();
                    lAtFieldStart = true;
                    // The continue bypasses the reset at the loop end, so the next character
                    // counts as the start of a field.
                    continue;
                }
                else if (lChar == '"' && lAtFieldStart)
                {
                    lInQuotes = true;
                }
                else
                {
                    lField.Append(lChar);
                }

                lAtFieldStart = false;
            }

            // The last field is always added. An empty line therefore gives one empty field, a
            // trailing separator gives a trailing empty field, and an unclosed quote takes the
            // rest of the line.
            lFields.Add(lField.ToString());
            return lFields;
        }

        /// <summary>
        /// Joins the fields with ';', quoting those that need it.
        /// </summary>
        public static string MakeCsvString(params string[] aFields)
        {
            if (aFields == null)
            {
                return string.Empty;
            }

            var lBuilder = new StringBuilder();
            for (int i = 0; i < aFields.Length; i++)
            {
                if (i > 0)
                {
                    // The separator is always ';', whatever DetectCsvSeparator would choose.
                    lBuilder.Append(';');
                }

                var lField = aFields[i] ?? string.Empty;
                // Only fields containing the separator, a quote or a line break are quoted, with
                // their quotes doubled: a"b becomes "a""b".
                if (lField.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0)
                {
                    lBuilder.Append('"').Append(lField.Replace("\"", "\"\"")).Append('"');
                }
                else
                {
                    lBuilder.Append(lField);
                }
            }

            return lBuilder.ToString();
        }

        /// <summary>
        /// "2.4.0" → {2, 4, 0}; a part that does not start with digits counts as 0.
        /// </summary>
        public static int[] ConvertVersionToNumbers(string aVersion)
        {
            if (string.IsNullOrWhiteSpace(aVersion))
            {
                return new int[0];
            }

            var lParts = aVersion.Trim().Split('.');
            var lResult = new int[lParts.Length];
            for (int i = 0; i < lParts.Length; i++)
            {
                var lPart = lParts[i].Trim();
                long lValue = 0;
                int j = 0;
                // The loop stops once the value passes int.MaxValue, which keeps the long from
                // overflowing. Parsing ends at the first non-digit, so "2.4rc1.x" gives {2, 4, 0}.
                while (j < lPart.Length && lPart[j] >= '0' && lPart[j] <= '9' && lValue <= int.MaxValue)
                {
                    lValue = lValue * 10 + (lPart[j] - '0');
                    j++;
                }

                // Values too large for an int are clamped, so "1.99999999999" gives {1,
                // int.MaxValue}.
                lResult[i] = (int)Math.Min(lValue, int.MaxValue);
            }

            return lResult;
        }

        public static string SecureStringToString(SecureString aValue)
        {
            // Null maps to null here, whereas ToSecureString turns null into an empty
            // SecureString.
            if (aValue == null)
            {
                return null;
            }

            IntPtr lPtr = IntPtr.Zero;
            try
            {
                lPtr = Marshal.SecureStringToGlobalAllocUnicode(aValue);
                return Marshal.PtrToStringUni(lPtr) ?? string.Empty;
            }
            finally
            {
                // The finally block zeroes and frees the unmanaged copy even when PtrToStringUni
                // throws.
                if (lPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(lPtr);
                }
            }
        }

        public static SecureString ToSecureString(this string aValue)
        {
            var lResult = new SecureString();
            if (aValue != null)
            {
                foreach (char lChar in aValue)
                {
                    lResult.AppendChar(lChar);
                }
            }

            // The result is made read-only, so callers cannot append to it; a null input still
            // yields an empty read-only instance.
            lResult.MakeReadOnly();
            return lResult;
        }
    }
}

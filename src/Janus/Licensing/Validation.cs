/*
 * Validates MAC address strings by normalising them and then requiring exactly twelve hexadecimal
 * digits.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Licensing
{
    class Validation
    {
        private static readonly Regex HEX_MATCH = new Regex("^[0-9a-fA-F]+$");

        /// <summary>
        /// Null returns false before normalising, because NormalizeMacAddress would throw on null.
        /// Example: "aa:bb:cc-dd-ee-ff" becomes "AABBCCDDEEFF" and passes.
        /// </summary>
        public static bool ValidateMacAddress(string macAddress)
        {
            bool result = macAddress != null;

            if (result)
            {
                string cleanMac = NormalizeMacAddress(macAddress);

                result = ((cleanMac.Length == 12) && (HEX_MATCH.IsMatch(cleanMac)));
            }

            return result;
        }

        /// <summary>
        /// Removes only colons and hyphens, after trimming and uppercasing; dots or inner spaces
        /// remain and then fail HEX_MATCH.
        /// </summary>
        public static string NormalizeMacAddress(string macAddress)
        {
            string cleanMac = macAddress.Trim().ToUpper();

            cleanMac = cleanMac.Replace(":", "");
            cleanMac = cleanMac.Replace("-", "");

            return cleanMac;
        }
    }
}

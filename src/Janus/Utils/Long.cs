/*
 * Parses an optionally minus-signed decimal integer string into a long, giving null instead of
 * throwing for null, non-numeric or out-of-range text.
 */
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    class Long
    {
        public static long? ParseOrNull(string value)
        {
            if (value == null) return null;
            var regex = new Regex(@"^-?\d+$");
            var matches = regex.Matches(value);
            try
            {
                // The regex rejects "+5" and " 5"; long.Parse can still overflow on too many
                // digits.
                if (matches.Count == 1)
                    return long.Parse(value);
            }
            catch
            {
                // Overflow from very long digit strings lands here.
                return null;
            }
            return null;
        }
    } 
}

/*
 * Parses "true" or "false" in any letter case into a nullable bool, and returns null for anything
 * else, including null.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	internal class Boolean
	{
		#region Parsing
		public static bool? ParseOrNull(string value)
		{
			if(value != null)
			{
				// The anchors require a match on the whole string, so " true" gives null.
				Regex regex = new Regex(@"^(false|true)$");

				MatchCollection m = regex.Matches(value.ToLower());

				if(m.Count == 1)
				{
					try
					{
						return bool.Parse(value);
					}
					catch
					{}
				}
			}				
			return null;			
		}
		#endregion
	}
}

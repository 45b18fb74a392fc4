namespace Janus.Utils
{
	/// <summary>
	/// Respresents a signed 32-Bit integer value.
	/// </summary>
    class Int
    {
		/// <summary>
		/// Parses a <see cref="string"/> into a <see cref="Nullable{Int}"/> type.
		/// If parsing fails, result will have <c>null</c> value, enabling use of ?:
		/// </summary>
		/// <param name="value">The int value to be parsed.</param>
		public static int? ParseOrNull(string value)
		{
			long? val = Long.ParseOrNull(value);
			// Parsing as long first lets out-of-range text such as "3000000000" return null
			// instead of wrapping when narrowed to int.
			if (!val.HasValue || val.Value < int.MinValue || val.Value > int.MaxValue) return null;
			return (int?)val.Value;
		}
	}
}

namespace Janus.Utils
{
	/// <summary>
	/// Respresents an unsigned 16-Bit integer value.
	/// </summary>
    class UInt16
    {
		/// <summary>
		/// Parses a <see cref="string"/> into a <see cref="Nullable{UInt16}"/> type.
		/// If parsing fails, result will have <c>null</c> value, enabling use of ?:
		/// </summary>
		/// <param name="value">The ushort value to be parsed.</param>
		public static ushort? ParseOrNull(string value)
		{
			long? val = Long.ParseOrNull(value);
			// The range check comes before the cast, so "-1" and "65536" parse as long but return
			// null rather than wrapping to 65535 or 0.
			if (!val.HasValue || val.Value < ushort.MinValue || val.Value > ushort.MaxValue) return null;
			return (ushort?)val.Value;
		}
	}
}

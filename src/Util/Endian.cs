namespace RallaRia.Core.Util
{
	/// <summary>
	/// Byte order of multi-byte values. Big comes first, so default(Endian) is network order.
	/// </summary>
	public enum Endian
	{
		Big,
		Little
	}
}

public static class StringExtension
{
	/// <summary> Trims all leading and trailing white space, '\r' and '\t' included. </summary>
	public static string TrimFull(this string source)
	{
		return source.Trim();
	}
}

/*
 * Encodes and decodes names by passing its separator, substitution and escape characters to
 * DataSourceHlp's EscapeName and UnescapeName.
 */
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer.Util.NameEncoders
{
	class NameSeparatorEscaper : INameEncoder
	{
		/// <summary>
		/// Preset with ':' as separator, ';' as its substitute and backslash as escape character.
		/// </summary>
		public static readonly NameSeparatorEscaper ColonSeparatorEscaper = new NameSeparatorEscaper(':', ';', '\\');

		private readonly char separatorChar, separatorSubstitutionChar, escapeChar;

		public NameSeparatorEscaper(char separatorChar, char separatorSubstitutionChar, char escapeChar)
		{
			this.separatorChar = separatorChar;
			this.separatorSubstitutionChar = separatorSubstitutionChar;
			this.escapeChar = escapeChar;
		}

		public string EncodeName(string name)
		{
			return DataSourceHlp.EscapeName(name, separatorChar, separatorSubstitutionChar, escapeChar);
		}

		public string DecodeName(string encodedName)
		{
			return DataSourceHlp.UnescapeName(encodedName, separatorChar, separatorSubstitutionChar, escapeChar);
		}
	}
}

/*
 * A mutable pair of text and type; the types are the lexer's names, such as WORD, NUMBER or END.
 */
namespace GarroTor.Parser.Interpret
{
	public class TokenLexico
	{
		public string Value { get; set; }
		public string Type { get; set; }
		public TokenLexico(string value, string type)
		{
			this.Value = value;
			this.Type = type;
		}
	}
}

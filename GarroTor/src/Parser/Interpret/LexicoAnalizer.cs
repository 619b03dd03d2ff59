/*
 * Splits one line into tokens, one token per call to Analize, moving a shared character index so
 * that repeated calls walk the line from left to right. Each single punctuation character in the
 * symbol table becomes a token of its own type. Any other run of characters, up to whitespace or
 * such a character, becomes a WORD, and is retyped as NUMBER when it parses as an int. Once the
 * index is past the end, every call returns END.
 */
using System;
using System.Collections.Generic;

namespace GarroTor.Parser.Interpret
{
	//AnalizadorLexico
	public class LexicoAnalizer
	{
		private String _input;
		private String _error;
		private int _index;
		private TokenLexico _token;
		/// <summary>
		/// The keys are also the set of characters that end a word; the multi-character keys WORD,
		/// NUMBER and END can never match a single character.
		/// </summary>
		private Dictionary<String, String> _symbolTable = new Dictionary<string, string>
		{
			{" ", "WHITE_SPACE"},
			{"{", "OPEN_BRACES"},
			{"}", "CLOSE_BRACES"},
			{"[", "OPEN_BRACKETS"},
			{"]", "CLOSE_BRACKETS"},
			{"/", "PATH_SEPARATOR"},
			{"\\", "PATH_SEPARATOR"},
			{"+", "PLUS_OPERATOR"},
			{"-", "MINUS_OPERATOR"},
			{"WORD", "WORD"},
			{"NUMBER", "NUMBER"},
			{"END", "END"}
		};

		public LexicoAnalizer(String line)
		{
			// A null line is treated as empty, so the first call already returns END.
			this._input = line ?? "";
			this._index = 0;
		}

		public TokenLexico Analize()
		{
			this._error = "";
			this._token = new TokenLexico("", "");

			this.GetNextToken();

			return _token;
		}

		private void Next()
		{
			this._index++;
		}

		private void GetNextToken()
		{
			if (_index >= _input.Length)
			{
				this._token = new TokenLexico("END", "END");

				return;
			}

			var temp=_input[_index];
			switch (temp)
			{
				case ' ':
				case '{':
				case '}':
				case '[':
				case ']':
				case '/':
				case '\\':
				case '+':
				case '-':
					// The lookup here cannot miss, because every case label above is a key in the
					// table.
					this._token = new TokenLexico(temp.ToString(), _symbolTable[temp.ToString()]);
					this.Next();
					break;
				default:
					String word = temp.ToString();
					// Next runs before each check, so the first character is already in word and
					// scanning starts at the second one.
					while (true)
					{
						this.Next();
						
						if (_index >= _input.Length)
							break;

						temp = _input[_index];

						// Char.IsWhiteSpace also stops at tabs, but only a plain space gets its
						// own token; a tab that starts a token stays at the front of a WORD.
						if (Char.IsWhiteSpace(temp) || _symbolTable.ContainsKey(temp.ToString()))
							break;

						word += temp.ToString();
					}

					this._token = new TokenLexico(word, "WORD");

					int n;
					// For example "12" becomes NUMBER, "1.5" and "99999999999" stay WORD because
					// int parsing fails, and "-12" never reaches here because '-' is lexed as its
					// own token.
					bool isNumeric = int.TryParse(_token.Value, out n);

					if (isNumeric)
					{
						this._token.Type = "NUMBER";
					}

					break;
			}
		}
	}
}

/*
 * Fills a template line such as "{PatientFirstName}[3]_{Arch}" with values from a GeneralData. The
 * constructor runs the lexer until END and keeps every token except that END. Compiler then walks
 * the list with a shared index: it copies plain tokens through, replaces each {Word} with the
 * matching property value and, when [n] follows, cuts that value down to its first n or last -n
 * characters. Compiler resets the index when it finishes, so the same instance can be compiled
 * again against other data.
 */
using GarroTor.Parser.Interpret.Model;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GarroTor.Parser.Interpret
{
	//AnalizadorSintactico
	public class SyntacticAnalizer
	{
		private LexicoAnalizer _lexico;
		private List<TokenLexico> _tokenList;
		private String _error;
		/// <summary>
		/// Holds the WORD from a {Word} until Compiler knows whether [n] follows it; null when
		/// nothing is pending.
		/// </summary>
		private TokenLexico _prevToken;
		private int _index;

		public SyntacticAnalizer(String line)
		{
			this._lexico = new LexicoAnalizer(line);
			this._tokenList = new List<TokenLexico>();
			this._error = "";
			this._index = 0;

			while (true)
			{
				TokenLexico tok = this._lexico.Analize();

				if (tok.Type == "END")
					break;

				this._tokenList.Add(tok);
			}
		}

		private void Next()
		{
			this._index++;
		}

		public CompilerResponse Compiler(GeneralData value)
		{
			// Compilador
			string result = "";

			while (true)
			{
				TokenLexico temp = this.HEAD();

				if (temp.Type == "END")
					break;

				// Each pass looks only at the current token, and any token a case leaves
				// unconsumed is copied as plain text on a later pass.
				switch (temp.Type)
				{
					// const sentence
					case "OPEN_BRACES":
						{
							this.Next(); // removes the open brackets
							// GetWorkToken consumes the WORD and the closing brace only when both
							// are present; otherwise it consumes nothing and returns an END token.
							this._prevToken = this.GetWorkToken();

							// Check if the prevToken is valid
							if (!this.SintaxError(_prevToken))
							{
								// Skip the open brackets if the next token is not an open bracket
								if (HEAD().Type != "OPEN_BRACKETS")
								{
									// When a bracket follows, the word instead stays in _prevToken
									// for the OPEN_BRACKETS case to substitute with its substring.
									result += this.TransformWord(this._prevToken.Value, null, value);
									this._prevToken = null;
								}
							}
							else
							{
								// Only the brace is emitted here; the tokens after it were not
								// consumed, so malformed text such as "{ab c" passes through
								// unchanged.
								result += temp.Value;
							}
							break;
						}
					// substring sentence
					case "OPEN_BRACKETS":
						{
							this.Next(); // removes the open brackets

							if (this._prevToken != null)
							{
								var workSubString = this.GetWorkSubstring();

								if (this.SintaxError(workSubString))
								{
									// For "{Name}[x]" this gives "John" plus "[", and the loop
									// then copies "x]" as text, producing "John[x]".
									result += this.TransformWord(this._prevToken.Value, null, value) + temp.Value;
								}
								else
								{
									result += this.TransformWord(this._prevToken.Value, workSubString.Value, value);
								}

								this._prevToken = null;
							}
							else
							{
								// A bracket with no pending {Word} before it is copied as ordinary
								// text.
								result += temp.Value;
							}

							break;
						}
					default:
						{
							result += temp.Value;
							// This is the only branch that moves past a plain token; the brace
							// cases advance through Next and the helper methods.
							this._index++;
							break;
						}
				}
			}

			this.ResetHEAD();

			return new CompilerResponse(result);
		}

		/// <summary>
		/// Looks up the property named word; a missing property or an empty or whitespace value
		/// rebuilds the placeholder, for example "{Foo}[3]", so unknown names survive in the
		/// output. A non-empty value is trimmed and then cut: "Johnson" with "3" gives "Joh", with
		/// "-3" gives "son", with "0" gives "", and a count at or past the length keeps the whole
		/// value.
		/// </summary>
		private string TransformWord(string word, string subString, GeneralData entity)
		{
			string result = "";
			PropertyInfo p = entity.GetType().GetProperty(word);
			if (p != null)
			{
				result = p.GetValue(entity, null)?.ToString().Trim() ?? "";
			}

			if (result == "")
			{
				return $"{{{word}}}" + (!String.IsNullOrWhiteSpace(subString) ? $"[{subString}]" : "");
			}
			
			if (String.IsNullOrWhiteSpace(subString)) 
				return result;

			// subString is always the text of a NUMBER token, possibly with a leading '-', so this
			// parse succeeds.
			int index = int.Parse(subString);

			if (index >= 0)
			{
				index = (result.Length <= index) ? result.Length : index;
				result = result.Substring(0, index);
			}
			else
			{
				result = (Math.Abs(index) >= result.Length) ? result : result.Substring(result.Length - Math.Abs(index));
			}

			return result;
		}

		private void ResetHEAD()
		{
			this._index = 0;
			this._prevToken = null;
			this._error = "";
		}

		/// <summary>
		/// Past the end of the list this returns a fresh END token instead of throwing, and that is
		/// what stops Compiler's loop.
		/// </summary>
		private TokenLexico HEAD()
		{
			return this._index < this._tokenList.Count ? this._tokenList[this._index] : new TokenLexico("", "END");
		}

		private TokenLexico LOOK_NEXT(int next = 1)
		{
			return (this._index + next < this._tokenList.Count) ? this._tokenList[this._index + next] : new TokenLexico("", "END");
		}

		private TokenLexico GetWorkToken()
		{
			var head = this.HEAD();
			var nextToken = this.LOOK_NEXT(1);

			// For "{Name}", HEAD is Name and the token after it is "}", so both are consumed and
			// Name is returned; "{ Name}" fails because HEAD is a space.
			if (head.Type == "END" || head.Type != "WORD" || nextToken.Type != "CLOSE_BRACES")
				return new TokenLexico(head.Value, "END");

			this.Next();
			this.Next();

			return head;
		}

		private bool SintaxError(TokenLexico token)
		{
			// END marks a failed helper result; a non-END token is never an error, and for END the
			// message is stored in _error.
			if (token.Type != "END")
				return false;

			this._error = $"Unexpected token: {token.Value}";
			return true;
		}

		private TokenLexico GetWorkSubstring()
		{
			// verifies if has a closing bracket
			if (this.HEAD().Type == "END" || (this.LOOK_NEXT(1).Type != "CLOSE_BRACKETS" && this.LOOK_NEXT(2).Type != "CLOSE_BRACKETS"))
				return new TokenLexico(this.HEAD().Value, "END");

			TokenLexico result = new TokenLexico("", "END");

			// validates if it´s an operator
			if ((this.HEAD().Type == "MINUS_OPERATOR" || this.HEAD().Type == "PLUS_OPERATOR")
				&& this.LOOK_NEXT(1).Type == "NUMBER" && this.LOOK_NEXT(2).Type == "CLOSE_BRACKETS")
			{
				result = new TokenLexico(this.HEAD().Value, this.HEAD().Type);
				this.Next();

				result.Value = (result.Type == "MINUS_OPERATOR" ? "-" : "") + this.HEAD().Value;
				result.Type = this.HEAD().Type;

				this.Next();
				this.Next();

				return result;
			}
			
			// verifies if it´s a single substring, single substring must have it´s closing bracket directly after the number
			if (this.HEAD().Type == "NUMBER" && this.LOOK_NEXT(1).Type == "CLOSE_BRACKETS")
			{
				result = this.HEAD();
				this.Next();
				this.Next();

				return result;
			}
			
			// Nothing is consumed, so the main loop copies the bracket's tokens through as written.
			return new TokenLexico(this.HEAD().Value, "END");
		}
	}
}

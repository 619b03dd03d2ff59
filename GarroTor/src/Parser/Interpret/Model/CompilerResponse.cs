/*
 * Holds a compiled line and splits it at its last forward slash, so "a/b/c.stl" gives Path "a/b"
 * and FileName "c.stl"; without a slash Path stays empty and FileName is the whole line, and
 * backslashes are never split on.
 */
using System;

namespace GarroTor.Parser.Interpret.Model
{
	public class CompilerResponse
	{
		public string Line { get; set; }
		public string FileName { get; set; }
		public int AlignerNumber { get; set; }
		public string Arch { get; set; }
		public string Path { get; set; } = "";

		public CompilerResponse(string line)
		{
			this.Line = line;
			this.FileName = line;

			if (!this.Line.Contains("/"))
				return;

			this.Path = this.Line.Substring(0, this.Line.LastIndexOf("/", StringComparison.Ordinal));
			this.FileName = this.Line.Substring(this.Line.LastIndexOf("/", StringComparison.Ordinal) + 1);
		}
	}
}

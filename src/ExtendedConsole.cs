/*
 * Console output helpers. Colored messages go to standard error and plain info goes to standard
 * output, while WriteFile writes a whole text to disk. The colors come from settable static
 * properties.
 */
using System;
using System.IO;

namespace LandaLia
{
	public static class ExtendedConsole
	{
		public static ConsoleColor SuccessColor { get; set; } = ConsoleColor.Green;
		public static ConsoleColor ErrorColor { get; set; } = ConsoleColor.Red;
		public static ConsoleColor WarningColor { get; set; } = ConsoleColor.Yellow;

		public static void WriteLineColor(string value, ConsoleColor foregroundColor)
		{
			// The previous color is restored after the line so later plain output keeps the
			// original color.
			var previousColor = Console.ForegroundColor;
			Console.ForegroundColor = foregroundColor;
			Console.Error.WriteLine(value);
			Console.ForegroundColor = previousColor;
		}

		public static void WriteLineInfo(string text)
		{
			Console.WriteLine(text);
		}

		public static void WriteLineSuccess(string text)
		{
			ExtendedConsole.WriteLineColor(text, SuccessColor);
		}

		public static void WriteLineError(string text)
		{
			ExtendedConsole.WriteLineColor(text, ErrorColor);
		}

		public static void WriteLineWarning(string text)
		{
			ExtendedConsole.WriteLineColor(text, WarningColor);
		}

		public static void WriteFile(string text, string path)
		{
			// File.CreateText overwrites any existing file at path.
			using (StreamWriter sw = File.CreateText(path))
			{
				sw.Write(text);
			}
		}

	}
}

/*
 * Splits raw arguments into named parameters, marked by a leading '/' or '-', and unnamed ones
 * kept in order, all held in a ParametersCollection that callers can check with ValidateRequired.
 * Parsing runs once, in the constructor. Run is the point subclasses override, and it returns 0
 * here.
 */
using System;
using System.Collections.Generic;

namespace LandaLia
{
	class CommandLineArgumentsException : Exception
	{
		public CommandLineArgumentsException()
		{
		}

		public CommandLineArgumentsException(string message)
			: base(message)
		{
		}
	}

	class ParametersCollection
	{
		public Dictionary<string, string> NamedParameters = new Dictionary<string, string>();
		public List<string> UnnamedParameters = new List<string>();

		/// <summary>
		/// Throws when the name is absent. With valueRequired it also throws when the value is
		/// empty or whitespace, so a bare "-x" passes only when valueRequired is false.
		/// </summary>
		private void ValidateRequired(string parameterName, bool valueRequired)
		{
			if (!NamedParameters.ContainsKey(parameterName))
			{
				throw new CommandLineArgumentsException(string.Format("Required command line argument '{0}' is missed", parameterName));
			}
			if (valueRequired && string.IsNullOrWhiteSpace(NamedParameters[parameterName]))
			{
				throw new CommandLineArgumentsException(string.Format("Value of command line argument '{0}' can not be empty", parameterName));
			}
		}

		/// <summary>
		/// Stops at the first failing name. Key lookup uses the dictionary's default comparer, so
		/// it is case-sensitive.
		/// </summary>
		public void ValidateRequired(string[] requiredParametersNames, bool valueRequired)
		{
			foreach (var paramName in requiredParametersNames)
			{
				ValidateRequired(paramName, valueRequired);
			}
		}
	}

	class CommandLine
	{
		private ParametersCollection _parameters;
		public ParametersCollection Parameters =>
			_parameters ?? (_parameters = new ParametersCollection());

		public CommandLine(string[] args)
		{
			ParseArgs(args);
		}

		private void ParseArgs(string[] args)
		{
			foreach (var arg in args)
			{
				if (string.IsNullOrWhiteSpace(arg))
				{
					continue;
				}
				if (arg.StartsWith("/") || arg.StartsWith("-"))
				{
					// Splitting at the first '=' only keeps any later '=' in the value: "-a=b=c"
					// gives key "a" and value "b=c", and "/flag" gives key "flag" and an empty
					// value.
					var keyValue = arg.Split(new[] { '=' }, 2);
					var key = keyValue[0].Substring(1);
					var value = keyValue.Length > 1 ? keyValue[1] : "";
					// Add throws ArgumentException when the same key appears twice.
					Parameters.NamedParameters.Add(key, value);
				}
				else
				{
					Parameters.UnnamedParameters.Add(arg);
				}
			}
		}

		public virtual int Run()
		{
			return 0;
		}
	}
}

/*
 * Parses version text, returning null for null or blank input; malformed text makes the Version
 * constructor throw.
 */
using System;

    namespace BankTerminalConnector.Extensions
{
	internal static class StringExtension
	{
		public static Version GetVersionFromString(this string inputString)
		{
			if (string.IsNullOrWhiteSpace(inputString)) return null;
			return new Version(inputString);
		}
	}
}

/*
 * Defines an exception type whose constructors pass straight to Exception, using a fixed default
 * message whenever the caller supplies no text.
 */
using System;

namespace CommandProvider
{
	public class CommandException : Exception
	{
		/// <summary>
		/// Used only by the two constructors that take no text, with or without an inner exception.
		/// </summary>
		private const string DefaultErrorText = "Command error";

		public CommandException()
			: base(DefaultErrorText)
		{
		}

		public CommandException(Exception nestedException)
			: base(DefaultErrorText, nestedException)
		{
		}

		public CommandException(string text)
			: base(text)
		{
		}

		public CommandException(string text, Exception nestedException)
			: base(text, nestedException)
		{
		}
	}
}

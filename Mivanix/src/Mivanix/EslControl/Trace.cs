using System.Diagnostics;

namespace Mivanix.EslControl
{
	/// <summary>
	/// Thin wrapper over System.Diagnostics.Trace so callers in this namespace resolve Trace to
	/// this class; output still goes to the standard trace listeners.
	/// </summary>
	public class Trace
	{
		///
		/// Summary:
		///     Emits the specified message to all trace listeners in the collection if a
		///     condition is true.
		///
		/// Parameters:
		///   condition:
		///     true to cause a message to be written; otherwise, false.
		///
		///   message:
		///     A message to write.
		public static void WriteLineIf(bool condition, string message)
		{
			// The message string is built by the caller before this check, so a false condition
			// skips only the write, not the formatting cost.
			if (condition) WriteLine(message);
		}

		///
		/// Summary:
		///     Emits a message to all trace listeners in the collection using the specified
		///     message.
		///
		/// Parameters:
		///   message:
		///     A message to write.
		public static void WriteLine(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}
	}
}
#pragma warning disable 1591

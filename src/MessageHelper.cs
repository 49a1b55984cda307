using System.Diagnostics;

namespace BelneVel.CollisionDetection
{
	/// <summary>Operator messages; each name is also the key of its text in Strings.restext.</summary>
	public enum Messages
	{
		CollisionDetectionDeactivated, CollisionDetectionActivated,
		MissingOptionDynamicModel, WrongDataPathSavingOffsetsNotPossible
	}

	public enum Logging
	{
		logCollisionDetectionDeactivated, logCollisionDetectionActivated
	}

	/// <summary>
	/// Sends info messages and log lines of a module through System.Diagnostics.Trace.
	/// </summary>
	public class MessageHelper
	{
		private readonly string module;
		private readonly string source;

		public MessageHelper(string module, string source)
		{
			this.module = module;
			this.source = source;
		}

		/// <summary>The message's text in the current language, as an info line for the operator.</summary>
		public void SendInfo(Messages message)
		{
			Trace.WriteLine(module + ": " + Resource.GetString(message.ToString()), "Info");
		}

		public void WriteLog(Logging entry, string text)
		{
			Trace.WriteLine(module + "/" + source + ": " + entry + " " + text, "Log");
		}
	}
}

// Stand-in for the maker's Torritix.Obviria.Logger library (not served by any registry):
// only the members this project calls. Each line goes to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Torritix.Obviria.Logger
{
	public interface ILog
	{
		void Debug(string message, Exception exception = null);
		void Info(string message, Exception exception = null);
		void Warn(string message, Exception exception = null);
		void Error(string message, Exception exception = null);
	}

	public static class LogManager
	{
		public static ILog GetLogger(Type type)
		{
			return new TraceLog(type.Name);
		}

		private sealed class TraceLog : ILog
		{
			private readonly string _Name;

			public TraceLog(string name)
			{
				_Name = name;
			}

			public void Debug(string message, Exception exception = null) { Write("DEBUG", message, exception); }
			public void Info(string message, Exception exception = null) { Write("INFO", message, exception); }
			public void Warn(string message, Exception exception = null) { Write("WARN", message, exception); }
			public void Error(string message, Exception exception = null) { Write("ERROR", message, exception); }

			private void Write(string level, string message, Exception exception)
			{
				Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{_Name}] {message}" + (exception != null ? Environment.NewLine + exception : ""));
			}
		}
	}
}

// Stand-in for the maker's Torritix.Obviria.FrameworkCore library (not served by any registry):
// only the members this project calls.
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading.Tasks;

namespace Torritix.Obviria.FrameworkCore
{
	/// <summary>
	/// Either a flag with a value, or the exception that took their place.
	/// </summary>
	public struct FlagResult<T>
	{
		private readonly T _Value;

		public bool IsSucceeded { get; }
		public Exception Exception { get; }
		public bool IsValue => Exception == null;

		/// <summary>
		/// Reading the value of a failed result throws its exception.
		/// </summary>
		public T Value
		{
			get
			{
				ThrowIfException();
				return _Value;
			}
		}

		public FlagResult(bool isSucceeded, T value)
		{
			IsSucceeded = isSucceeded;
			_Value = value;
			Exception = null;
		}

		public FlagResult(Exception exception)
		{
			IsSucceeded = false;
			_Value = default(T);
			Exception = exception ?? throw new ArgumentNullException(nameof(exception));
		}

		public bool Is<TException>() where TException : Exception
		{
			return Exception is TException;
		}

		public void ThrowIfException()
		{
			if (Exception != null)
				ExceptionDispatchInfo.Capture(Exception).Throw();
		}

		/// <summary>
		/// The exception for the caller to throw.
		/// </summary>
		public Exception Throw()
		{
			return Exception ?? new InvalidOperationException("The result holds no exception");
		}
	}

	public static class SecureStringUtil
	{
		public static SecureString ConvertStringToSecureString(string text)
		{
			var secureString = new SecureString();
			foreach (char character in text)
				secureString.AppendChar(character);
			secureString.MakeReadOnly();
			return secureString;
		}
	}

	/// <summary>
	/// Splits one timeout over several steps: each Next gives what is left of it.
	/// </summary>
	public sealed class MultiPartTimeout
	{
		private readonly TimeSpan _Timeout;
		private readonly Stopwatch _Stopwatch = Stopwatch.StartNew();

		public MultiPartTimeout(TimeSpan timeout)
		{
			_Timeout = timeout;
		}

		public TimeSpan Next()
		{
			if (_Timeout == TimeSpan.MaxValue)
				return TimeSpan.MaxValue;
			TimeSpan left = _Timeout - _Stopwatch.Elapsed;
			return left > TimeSpan.Zero ? left : TimeSpan.Zero;
		}
	}
}

namespace Torritix.Obviria.FrameworkCore.Threading
{
	/// <summary>
	/// The asynchronous programming model (Begin/End) over tasks. Each operation gets a thread of
	/// its own, since the operations wrapped here block; the callback runs after it completes.
	/// </summary>
	public static class TaskEx
	{
		public static IAsyncResult Begin(Action<object> action, AsyncCallback callback, object state)
		{
			return WithCallback(Task.Factory.StartNew(action, state, TaskCreationOptions.LongRunning), callback);
		}

		public static IAsyncResult Begin<TResult>(Func<object, TResult> function, AsyncCallback callback, object state)
		{
			return WithCallback(Task.Factory.StartNew(function, state, TaskCreationOptions.LongRunning), callback);
		}

		public static void End(IAsyncResult result)
		{
			((Task)result).GetAwaiter().GetResult();
		}

		public static TResult End<TResult>(IAsyncResult result)
		{
			return ((Task<TResult>)result).GetAwaiter().GetResult();
		}

		private static TTask WithCallback<TTask>(TTask task, AsyncCallback callback) where TTask : Task
		{
			if (callback != null)
				task.ContinueWith(completed => callback(completed));
			return task;
		}
	}
}

namespace Torritix.Obviria.FrameworkCore.Storage
{
	/// <summary>
	/// Reads a registry value named by its full path, "HKLM\Key\...\ValueName".
	/// </summary>
	public static class Registry
	{
		public static object GetValue(string valuePath, object defaultValue)
		{
			int separator = valuePath.LastIndexOf('\\');
			string keyPath = valuePath.Substring(0, separator);
			string valueName = valuePath.Substring(separator + 1);
			if (keyPath.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
				keyPath = "HKEY_LOCAL_MACHINE" + keyPath.Substring("HKLM".Length);
			return Microsoft.Win32.Registry.GetValue(keyPath, valueName, defaultValue) ?? defaultValue;
		}
	}
}

namespace Torritix.Obviria.FrameworkCore.Unmanaged
{
	/// <summary>
	/// The outcome of a native call, with the last error when it failed.
	/// </summary>
	public struct NativeResult
	{
		public bool Succeeded { get; }
		public int LastError { get; }

		public NativeResult(bool succeeded)
		{
			Succeeded = succeeded;
			LastError = succeeded ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
		}

		public override string ToString()
		{
			return Succeeded ? "succeeded" : "failed (error " + LastError + ")";
		}
	}
}

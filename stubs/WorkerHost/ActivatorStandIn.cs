// Stand-in for the activator service, which is not here. It runs in the caller's process, listens on
// ActivationPipeSettings.PipeName and answers each line of a connection, WAKE or WAKE_GUI, optionally
// followed by "|module", with READY once the worker host stand-in runs and knows the module (or no
// module was named), FAILED otherwise; it reads lines until the caller closes the connection.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Torritix.Obviria.ServiceShell.Core;

namespace Torritix.Obviria.ServiceShell.StandIn
{
	public sealed class ActivatorStandIn : IDisposable
	{
		private readonly WorkerHostStandIn _WorkerHost;
		private readonly Thread _Thread;
		private volatile bool _Stopped;
		private volatile NamedPipeServerStream _WaitingPipe;

		public ActivatorStandIn(WorkerHostStandIn workerHost)
		{
			_WorkerHost = workerHost;
			_Thread = new Thread(Listen) { IsBackground = true, Name = GetType().Name };
			_Thread.Start();
		}

		public void Dispose()
		{
			_Stopped = true;
			_WaitingPipe?.Dispose();
			_Thread.Join();
		}

		private void Listen()
		{
			while (!_Stopped)
			{
				using (var pipe = new NamedPipeServerStream(ActivationPipeSettings.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
				{
					_WaitingPipe = pipe;
					try
					{
						if (_Stopped)
							return;
						pipe.WaitForConnection();

						var reader = new StreamReader(pipe);
						var writer = new StreamWriter(pipe) { AutoFlush = true };
						string command;
						while ((command = reader.ReadLine()) != null)
							writer.WriteLine(Answer(command));
					}
					catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
					{
					}
				}
			}
		}

		private string Answer(string command)
		{
			string[] parts = command.Trim().Split(new[] { ActivationPipeSettings.CommandArgumentSeparator }, 2);
			if (parts[0] != ActivationPipeSettings.WakeCommand && parts[0] != ActivationPipeSettings.WakeGuiCommand)
				return(ActivationPipeSettings.FailedResponse);

			try
			{
				_WorkerHost.Start();
			}
			catch (Exception)
			{
				return(ActivationPipeSettings.FailedResponse);
			}
			bool ready = parts.Length == 1 || _WorkerHost.HasModule(parts[1]);
			return(ready ? ActivationPipeSettings.ReadyResponse : ActivationPipeSettings.FailedResponse);
		}
	}
}

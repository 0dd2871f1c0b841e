/*
 * Checks how a wake command is built, that a work session reports its start and exactly one end,
 * and how the obsolete request counter counts. The signal events are static, so each test detaches
 * its handlers in finally to keep them from firing in later tests.
 */
using System.Collections.Generic;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Core.Tests
{
	public class SignalTests
	{
		[Fact]
		public void WakeCommandNamesTheTrimmedModule()
		{
			Assert.Equal("WAKE|Mod", ActivationPipeSettings.BuildWakeCommand(ActivationPipeSettings.WakeCommand, "  Mod "));
			// A module that trims to nothing leaves the bare command with no separator.
			Assert.Equal("WAKE_GUI", ActivationPipeSettings.BuildWakeCommand(ActivationPipeSettings.WakeGuiCommand, " "));
		}

		[Fact]
		public void WorkSessionEndsOnceHoweverOftenItIsDisposed()
		{
			var events = new List<string>();
			void Started(string reason) => events.Add("start " + reason);
			void Ended(string reason) => events.Add("end " + reason);
			WorkSessionSignal.SessionStarted += Started;
			WorkSessionSignal.SessionEnded += Ended;
			try
			{
				WorkSession session = WorkSession.Create("scan");
				session.Dispose();
				session.Dispose();
			}
			finally
			{
				WorkSessionSignal.SessionStarted -= Started;
				WorkSessionSignal.SessionEnded -= Ended;
			}
			Assert.Equal(new[] { "start scan", "end scan" }, events);
		}

#pragma warning disable CS0618 // RequestActivitySignal is obsolete but still part of the library.
		[Fact]
		public void RequestActivityCountsInflightRequestsAndNeverGoesBelowZero()
		{
			string completed = null;
			void Completed(string action) => completed = action;
			RequestActivitySignal.RequestCompleted += Completed;
			try
			{
				// The counter is shared by the whole process, so the test works from whatever
				// value it finds.
				int before = RequestActivitySignal.InflightRequests;
				RequestActivitySignal.ReportRequestStarted("a");
				Assert.Equal(before + 1, RequestActivitySignal.InflightRequests);
				RequestActivitySignal.ReportRequestCompleted(null);
				Assert.Equal("", completed);
				// The loop makes before + 1 completions, one more than are still in flight. With
				// before at 0 that is one extra completion, and the count must stay at 0 instead
				// of going to -1.
				for (int i = 0; i <= before; i++)
					RequestActivitySignal.ReportRequestCompleted("extra");
				Assert.Equal(0, RequestActivitySignal.InflightRequests);
			}
			finally
			{
				RequestActivitySignal.RequestCompleted -= Completed;
			}
		}
#pragma warning restore CS0618
	}
}

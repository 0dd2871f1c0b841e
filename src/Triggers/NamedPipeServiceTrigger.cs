using System;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using Torritix.Obviria.FrameworkCore.Unmanaged;
using static Torritix.Obviria.Interop.Global;

namespace Torritix.Obviria.ServiceShell.Core.Triggers
{
  internal sealed class NamedPipeServiceTrigger : ServiceTrigger
  {
    /// <summary>
    /// Both the registered trigger and the connection in Activate use this name, so they must stay
    /// identical.
    /// </summary>
    private const string PIPE_NAME = "EEF093F8-C831-45A3-A4C8-4ACAD6B38243";

    public override bool Update(string serviceName)
    {
      return Change(serviceName, ChangeAction.Update);
    }

    public override bool Remove(string serviceName)
    {
      return Change(serviceName, ChangeAction.Remove);
    }

    public override bool Activate(ServiceController serviceController, TimeSpan timeout)
    {
      using var statusReady = new ManualResetEvent(false);

      // Use blocking connection to trigger as atomic start.
      using (var pipe = new NamedPipeClientStream(
        ".",
        PIPE_NAME,
        PipeDirection.Out
        ))
      {
        // The wait starts before the pipe connection so a fast start to Running is still observed.
        // A ServiceProcess timeout is caught, and the event is set however the wait ends.
        Task.Factory.StartNew(() =>
          {
            try
            {
              serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);				
            }
            catch (System.ServiceProcess.TimeoutException) { }
            finally { statusReady.Set(); }
          },
          TaskCreationOptions.LongRunning
        );
        // swallow errors - service may have been started by another process, and failed to connect
        try
        {
          // Only the connection attempt matters because it fires the trigger. A 1 ms timeout keeps
          // the call from blocking on a server.
          pipe.Connect(1);
        }
        catch (System.IO.IOException) { }
        catch (System.TimeoutException)      { }
      }

      statusReady.WaitOne();
      // The result comes from the final status, so a start that misses the timeout returns false
      // instead of throwing.
      return serviceController.Status == ServiceControllerStatus.Running;
    }

    private bool Change(string serviceName, ChangeAction changeAction)
    {
      using (var serviceController = new ServiceController(serviceName))
      using (var hPipeName = new HGlobalString(PIPE_NAME))
      {
        // A named pipe trigger takes the pipe name as a string; cbData is the byte size of the
        // unmanaged pipe-name buffer that pData points to.
        var dataItem = new SERVICE_TRIGGER_SPECIFIC_DATA_ITEM
        {
          dwDataType = SERVICE_TRIGGER_DATA_TYPES.STRING,
          cbData     = (uint)hPipeName.Size,
          pData      = hPipeName.Pointer,
        };
        using (var hDataItem = new HGlobalStructure<SERVICE_TRIGGER_SPECIFIC_DATA_ITEM>(ref dataItem))
        using (var hSubType = new HGlobalBuffer(NAMED_PIPE_EVENT_GUID.ToByteArray()))
        {
          var trigger = new SERVICE_TRIGGER
          {
            dwTriggerType    = TRIGGER_TYPE.NAMED_PIPE_EVENT,
            dwAction         = TRIGGER_ACTION.SERVICE_START,
            pTriggerSubtype  = hSubType.Pointer,
            cDataItems       = 1,
            pDataItems       = hDataItem.Pointer,
          };
          // The trigger holds raw pointers into the outer buffers. The nested usings keep them
          // allocated until the change call returns.
          using (var hTrigger = new HGlobalStructure<SERVICE_TRIGGER>(ref trigger))
          {
            return Change(serviceController, hTrigger, changeAction);
          }
        }
      }
    }
  }
}

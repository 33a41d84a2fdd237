using System.ServiceModel;

namespace DriverTransport
{
    /// <summary>
    /// The client's side: told of each new process, it answers with CompleteProcess.
    /// </summary>
    public interface IHandleProcessCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProcessCreation(ProcessCreationCtx ctx);
    }
}

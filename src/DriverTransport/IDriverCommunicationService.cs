using System;
using System.ServiceModel;

namespace DriverTransport
{
    /// <summary>
    /// The service that hands each process creation the driver reports to the client and
    /// replies to the driver with the client's verdict.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IHandleProcessCallback))]
    public interface IDriverCommunicationService
    {
        [OperationContract]
        bool Connect(int threads);

        /* One-way, so that the client can answer from within OnProcessCreation. */
        [OperationContract(IsOneWay = true)]
        void CompleteProcess(UInt64 ctxId, bool allow);

        [OperationContract]
        void Disconnect();
    }
}

/*
 * Connects a duplex channel over unsecured TCP to the service at the first argument or at the
 * service's DefaultAddress, asks for four threads, then idles until Ctrl+C. The service calls
 * OnProcessCreation on the Program instance held in the InstanceContext. That instance reaches the
 * channel through the static field that Main sets before Connect.
 */
using System;
using System.ServiceModel;
using System.Threading;
using DriverTransport;

namespace ExampleClient
{
    /// <summary>
    /// Example client: connects to DriverCommunicationService, prints each process creation,
    /// asks at the console whether to allow it and answers with CompleteProcess.
    /// Usage: mono ExampleClient.exe [address]
    /// </summary>
    public class Program : IHandleProcessCallback
    {
        private static IDriverCommunicationService service;

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : FenvoTro.Program.DefaultAddress;
            var factory = new DuplexChannelFactory<IDriverCommunicationService>(new InstanceContext(new Program()), new NetTcpBinding(SecurityMode.None), address);
            service = factory.CreateChannel();
            // False means the service could not reach the driver, so the channel is dropped and
            // nothing else is sent.
            if (!service.Connect(4))
            {
                Console.WriteLine("The service could not connect to the driver.");
                ((IClientChannel)service).Abort();
                return;
            }

            Console.WriteLine("Connected to " + address + "; Ctrl+C ends.");
            var stop = new ManualResetEvent(false);
            // Cancelling the event keeps the process alive, so Main wakes and disconnects instead
            // of the runtime ending it.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();

            service.Disconnect();
            ((IClientChannel)service).Abort();
        }

        public void OnProcessCreation(ProcessCreationCtx ctx)
        {
            ProcessCreationInfo info = ctx.Info;
            Console.WriteLine("[{0}] pid {1} {2} ({3})", ctx.Id, info.ProcessId, info.ProcessName, info.ProcessPath);
            Console.WriteLine("    command line: {0}", info.ProcessCommandLine);
            Console.WriteLine("    sha256: {0}  size: {1}", info.ProcessHash, info.ProcessFileSize);
            Console.WriteLine("    parent: pid {0} {1} ({2})", info.ParentProcessId, info.ParentProcessName, info.ParentProcessPath);
            Console.Write("Allow? [y/n] ");
            string answer = Console.ReadLine();
            // The process is allowed only if the trimmed answer starts with y in either case: "
            // yes" and "Y" allow, while "n", an empty line and null at end of input block.
            service.CompleteProcess(ctx.Id, answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase));
        }
    }
}

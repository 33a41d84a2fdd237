/*
 * Main opens the host through OpenHost at the first argument or DefaultAddress, blocks until
 * Ctrl+C, then aborts the host. OpenHost is public so that the tests open the host exactly as Main
 * does, and the example client defaults to the same DefaultAddress.
 */
using System;
using System.ServiceModel;
using System.Threading;
using DriverTransport;

namespace FenvoTro
{
    /// <summary>
    /// The service process: hosts DriverCommunicationService for the client until it is stopped.
    /// </summary>
    public static class Program
    {
        public const string DefaultAddress = "net.tcp://localhost:8733/DriverCommunicationService";

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : DefaultAddress;
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };

            ServiceHost host = OpenHost(address);
            Console.WriteLine("DriverCommunicationService listens on " + address);
            stop.WaitOne();
            // Abort drops open sessions at once instead of waiting for them to close.
            host.Abort();
        }

        public static ServiceHost OpenHost(string address)
        {
            var host = new ServiceHost(typeof(DriverCommunicationService));
            host.AddServiceEndpoint(typeof(IDriverCommunicationService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }
    }
}

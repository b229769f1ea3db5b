using System;
using System.ServiceModel.Web;
using System.Threading;

namespace Provider_Search
{
    // Does the host's part that IIS would: opens a WebServiceHost for Service1 and serves until stopped.
    class Program
    {
        static void Main(string[] args)
        {
            string baseAddress = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            WebServiceHost host = new WebServiceHost(typeof(Service1), new Uri(baseAddress));
            host.Open();
            Console.WriteLine("Provider_Search listens on " + baseAddress);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

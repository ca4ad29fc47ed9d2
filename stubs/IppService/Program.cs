// Stand-in for the IPP platform services, run on their own: starts 002's IppServiceStandIn on 127.0.0.1, prints its URL and
// one account its sign-in page accepts, and serves until stopped (Ctrl+C). Nobody is subscribed.
using System;
using System.Threading;
using OnlineBackup.StandIns;

class Program
{
    static void Main()
    {
        var ipp = new IppServiceStandIn();
        ipp.AddAccount("jane@example.com", "secret");
        Console.WriteLine(ipp.BaseUrl);
        Console.WriteLine("Sign in as jane@example.com / secret. Ctrl+C stops the service.");
        Thread.Sleep(Timeout.Infinite);
    }
}

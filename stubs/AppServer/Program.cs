// Stand-in for the application server: serves IKNmPunoeWCF on 127.0.0.1 at the port given as the
// first argument, until the process is stopped.
using System;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServidorAplicacion servidor = ServidorAplicacion.Start(int.Parse(args[0]));
            Console.WriteLine("Stand-in application server listening on 127.0.0.1:" + servidor.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

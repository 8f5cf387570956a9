// Runs the printer stand-in: dotnet run --project stubs/printer -- 127.0.0.2 SERIAL FIRMWARE
using System.Threading;

new Printer(args[0], args[1], args[2]).Start();
System.Console.WriteLine("Impressora simulada em http://" + args[0] + ":80/");
Thread.Sleep(Timeout.Infinite);

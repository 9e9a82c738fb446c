// Starts the charge point stand-in of ChargePoint.cs until Ctrl+C:
//   dotnet run --project stubs/ChargePoint -- [address] [port] [serial] [password]
using System;
using System.Threading;
using ChargePointStandIn;

string address = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 80;
string serial = args.Length > 2 ? args[2] : "1376202.10042";
string password = args.Length > 3 ? args[3] : "";

ChargePoint chargePoint = new(address, port, serial, password);
chargePoint.Start();
Console.WriteLine("Charge point stand-in " + serial + " listening on http://" + address + ":" + port + "/ (Ctrl+C ends it)");
Thread.Sleep(Timeout.Infinite);

// Console program standing in for the battery simulator box; see SimulatorBox.cs.
// Usage: dotnet run --project stubs/BatterySimulatorBox [box id]
using System;
using System.Threading;
using BatterySimulatorBox;

int boxId = args.Length > 0 ? int.Parse(args[0]) : 0;
using var box = new SimulatorBox(boxId);
Console.WriteLine($"Battery simulator box stand-in, box id {box.BoxId}");
Console.WriteLine($"  Ethernet: commands on TCP port {box.CommandPort}, replies to UDP port {box.ReportingPort} of the sender");
Console.WriteLine($"  CAN: stand-in adapter's bus on UDP 127.0.0.1:{box.CanPort}");
Console.WriteLine($"  Firmware updates: UDP port {box.FirmwarePort}, replies to UDP port 54313 of the sender");
Console.WriteLine("Press Ctrl+C to stop.");
Thread.Sleep(Timeout.Infinite);

// Stand-in for the AT188 reader: serves its protocol on a pseudo-terminal whose path it prints,
// with the tags given as arguments (hex codes) in its field, until the process is stopped.
using System;
using System.Threading;
using Dratato.Rfid.Stubs;

using var simulator = new AT188Simulator(args);
Console.WriteLine(simulator.PortName);
Console.WriteLine("Lecteur simulé prêt, Ctrl+C pour l'arrêter.");
Thread.Sleep(Timeout.Infinite);

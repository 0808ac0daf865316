// Ce que fait l'interface avec la bibliothèque : connexion au port donné en argument, identité du
// lecteur, un inventaire, les premiers octets de la banque User, puis déconnexion. Le trafic du
// port s'affiche avec la variable d'environnement Dratato.Rfid.Devices=1.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dratato.Rfid.Devices;

TraceSources.Default.Listeners.Add(new ConsoleTraceListener());

// Les événements sont traités un par un et dans l'ordre, comme sur le thread d'une interface.
using var reader = new RfidReader(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);
await reader.ConnectAsync(RfidReaderType.AT188, args[0]);
Console.WriteLine($"Lecteur {reader.ReaderType} n°{reader.SerialNumber}, version {reader.FirmwareVersion}, batterie {reader.RemainingBattery} %.");

var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
reader.DistinctTagRead += (sender, e) => Console.WriteLine("Tag lu : " + e.TagData.TagCode);
reader.Stopped += (sender, e) => stopped.TrySetResult();
await reader.StartInventoryAsync();
// En mode continu, l'inventaire ne s'arrête que sur demande.
if (await Task.WhenAny(stopped.Task, Task.Delay(TimeSpan.FromSeconds(2))) != stopped.Task)
    await reader.StopAsync();
await stopped.Task;

try
{
    using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
    var memoryData = await reader.ReadMemoryAsync(BankType.User, 0, 8, cancellation.Token);
    Console.WriteLine($"Banque User du tag {memoryData.TagCode} : {memoryData.MemoryHex}");
}
catch (OperationCanceledException)
{
    Console.WriteLine("Aucun tag n'a répondu à la lecture mémoire.");
}

reader.Disconnect();

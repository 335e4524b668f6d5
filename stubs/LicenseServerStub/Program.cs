// Starts the refusing licence server stand-in on this machine until Enter is pressed or the
// process is stopped. The first argument replaces the default address.
using LicenseServerStub;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5087/api/v1/";
using var server = new RefusingLicenseServer(prefix);
Console.WriteLine($"Servidor de licencias de prueba en {prefix} (rechaza todas las licencias).");
if (Console.IsInputRedirected)
{
    await Task.Delay(Timeout.Infinite);
}

Console.ReadLine();

// Updater kütüphanesi örneği: bir ini dosyasını açar, anahtarlarını ve başlatılacak programı yazar.
// Kullanım: dotnet run --project examples/UpdaterExample -- <ini yolu>
using SolveRen.Updater.Core;

var ini = new UpdaterConfig(Path.GetFullPath(args.Length > 0 ? args[0] : "updater.ini"));
Console.WriteLine($"ModulName : {ini.ModulName}");
Console.WriteLine($"Version   : {ini.Version}");
Console.WriteLine($"TargetExe : {ini.TargetExe}");
Console.WriteLine($"ApiBaseUrl: {ini.ApiBaseUrl}");
Console.WriteLine($"Başlatılacak program: {ini.ResolveTargetExe()}");

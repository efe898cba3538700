// Starts the Xtream Codes stand-in: dotnet run --project stubs/Xtream [-- http://localhost:5170]
using Peldera.Stubs.Xtream;

XtreamServer.Create(args.FirstOrDefault() ?? "http://localhost:5170", Path.Combine(AppContext.BaseDirectory, "catalog.json")).Run();

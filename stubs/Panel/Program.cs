// Starts the panel stand-in on the url of src/service.json, serving its packages on
// https://localhost:5181 from a releases folder (the first argument, else ./releases):
// dotnet run --project stubs/Panel [-- folder]
using System.Text.Json;
using Peldera.Stubs.Panel;

var service = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "service.json")));
PanelServer.Create(service.RootElement.GetProperty("url").GetString()!, "https://localhost:5181",
    Path.GetFullPath(args.FirstOrDefault() ?? "releases"), Path.Combine(AppContext.BaseDirectory, "panel-key.pem")).Run();

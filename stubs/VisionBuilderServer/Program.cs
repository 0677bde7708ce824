// Starts the cloud service stand-in alone: dotnet run --project stubs/VisionBuilderServer -- PORT [limits.json]
// limits.json holds the JSON array that the subscription summary reports as its limits.
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
var limits = args.Length > 1 ? (JsonArray)JsonNode.Parse(File.ReadAllText(args[1])) : null;
var server = new VisionBuilderServer.Server(port, limits);
Console.WriteLine($"Listening on {server.Url}; press Ctrl+C to stop.");
Thread.Sleep(Timeout.Infinite);

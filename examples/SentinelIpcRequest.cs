// Example of the Core library's IPC calls: sends one request to the Service pipe and prints the answer.
// dotnet run examples/SentinelIpcRequest.cs -- <command> [JSON payload]
#:project ../SentinelCore/SentinelCore.csproj
#:property TargetFramework=net10.0-windows10.0.19041.0
#:property EnableWindowsTargeting=true
#:property PublishAot=false
using System.Text.Json;
using Sentinel.Core.Ipc;

var request = SentinelIpcProtocol.CreateRequest(args[0], JsonDocument.Parse(args.Length > 1 ? args[1] : "{}").RootElement);
var response = await new SentinelIpcClient(SentinelIpcProtocol.DefaultPipeName).SendAsync(request, TimeSpan.FromSeconds(60), default);
Console.WriteLine(JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true }));

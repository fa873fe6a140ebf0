// Stand-in: starts the local payment and licensing stand-in server (see CommerceStubServer).
// Address: first argument, else LANDENO_COMMERCE_STUB_URL, else a free port on 127.0.0.1.
using LandeNo.Commerce.StubServer;

var url = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LANDENO_COMMERCE_STUB_URL") ?? "http://127.0.0.1:0";
await using var server = await CommerceStubServer.StartAsync(url);
Console.WriteLine($"Commerce stub server listening on {server.Address}");
await server.WaitForShutdownAsync();

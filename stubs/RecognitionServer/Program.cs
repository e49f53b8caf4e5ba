// Stand-in server, not part of the product: the recognition gateway (/asr) and the remote meeting
// transcript server (/transcript) on 127.0.0.1, for trying the program and for the tests.
//
// dotnet run --project stubs/RecognitionServer -- --transcript FILE [--port 55667]
//     [--languages cn,en,de] [--interval-ms 1000]
using PCSubtitle.Stubs.RecognitionServer;

var options = StandInOptions.Parse(args);
await using var server = await StandInServer.StartAsync(options);
Console.WriteLine($"Stand-in recognition server on ws://127.0.0.1:{server.Port} (Ctrl+C stops it).");
await server.WaitForShutdownAsync();

// Stands in for a MongoDB server: listens on 127.0.0.1 at the port given as the first argument
// (default 27017) and keeps the documents in memory until it stops.
using MongoDb;

using var server = new WireServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
Console.WriteLine($"Listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);

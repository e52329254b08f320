// Stand-in: the stand-in Bottle server's command line start, e.g.
//   dotnet run --project stubs/BottleServer -- --urls https://127.0.0.1:5080
//     [--user USER_ID:NAME] [--organization ORGANIZATION_ID:NAME ...]
// It replaces the Bottle service on this machine; it is not the service.
await BottleServer.StandInServer.RunAsync(args);

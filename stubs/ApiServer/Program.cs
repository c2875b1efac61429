// Stand-in for the account and sync server (which this project doesn't have), written from the client's calls.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:8090 [--data file.json] [--seats 100]
Ralnelia.Stubs.ApiServer.Build(args).Run();

// A stand-in for the product's API server. Run: dotnet run --project stubs/SylaviaServer -- --urls http://127.0.0.1:5080
// Optional: --settings <path to a server.json>.
SylaviaServer.ServerApp.Build(args).Run();

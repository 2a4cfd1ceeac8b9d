// Stand-in for the vendor's cloud (sign-in, upload authorization, S3): started with
// dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
Server.ServerApp.Build(args).Run();

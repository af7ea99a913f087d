// Stand-in for the Melvalin product's backend (see StubServer.cs); start it with
// `dotnet run --project stubs/server -- --urls http://127.0.0.1:5080`.
Melvalin.ServerStub.StubServer.Build(args).Run();

// Stand-in for the PelnoTro API server: starts StubServer with the command-line arguments.
PelnoTroServer.StubServer.Build(args).Run();

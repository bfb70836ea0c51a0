/*
 * Stand-in for the school's server, started from the command line:
 *   dotnet run --project stubs/SchoolServerStub -- --urls http://127.0.0.1:5080
 * Settings: --urls, --Stub:DataFile, --Stub:AccessTokenSeconds, and the update package it offers:
 *   --Stub:UpdatePackage <file> --Stub:UpdateVersion <version>.
 */
SchoolServerStub.StubServer.Build(args: args).Run();

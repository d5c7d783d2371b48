// Stand-in of the Bramero server (see BrameroServerStub.cs): not the product's server.
await Bramero.Stubs.BrameroServerStub.Build(args).RunAsync();

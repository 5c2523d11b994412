// Stand-in for the remote store APIs: serves them on 127.0.0.1 from catalogue.json.
// Arguments: the address to listen on, and the catalogue file (read again on every request).
StoreApis.StoreApiServer.Create(
	args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080",
	args.ElementAtOrDefault(1) ?? Path.Combine(AppContext.BaseDirectory, "catalogue.json")).Run();

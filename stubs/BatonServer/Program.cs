// Stands in for the real Baton server, which cannot be had: starts the stand-in on
// http://127.0.0.1:5080, or on --urls / ASPNETCORE_URLS / BATON_SERVER_URLS.
BatonServer.BatonServerApp.Create(args).Run();

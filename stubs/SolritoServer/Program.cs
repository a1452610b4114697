// A stand-in for the app's site and desktop API: serves it on the addresses given with --urls.
SolritoServer.Site.Build(args).Run();

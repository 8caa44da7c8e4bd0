// Stands in for the JobTracker server, which is not in the code base: an in-memory ASP.NET Core replacement that
// serves the client's contract (REST /auth/*, api/* HTTP routes, the /ws/ WebSocket) on https://localhost:5443/.
JobTracker.Server.ServerHost.Build(args).Run();

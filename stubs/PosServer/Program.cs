// Stand-in for the central server (see README): serves http://localhost:5080 unless --urls says otherwise.
PosServer.PosServerApp.Create(args).Run();

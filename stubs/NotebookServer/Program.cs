// Stand-in for the notes server: see NotebookServerApp.cs.
NotebookServer.NotebookServerApp.Build(args).Run();

// Stand-in for the node server N1000RG_Server, which the watchdog (POST /api/WelmeMex?ConcSN=14000103)
// restarts: it says that it started and runs until it is killed.
Console.WriteLine($"N1000RG_Server started, process {Environment.ProcessId}");
Thread.Sleep(Timeout.Infinite);

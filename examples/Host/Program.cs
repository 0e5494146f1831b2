using HostExample;

// Starts the plug-in in a run folder (the first argument, or a temporary one), runs frames
// (the second argument, 600 by default), then quits so that OnApplicationQuit runs.
var run = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bopl-reborn-run");
var frames = args.Length > 1 ? int.Parse(args[1]) : 600;
HostRun.Start(run);
HostRun.RunFrames(frames);
HostRun.Quit();

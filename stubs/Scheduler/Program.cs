// Stand-in for the maker's scheduler and stream data collector servers: the start.
await Scheduler.SchedulerApp.Build(args).RunAsync();

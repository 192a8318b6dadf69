using Xunit;

// The tests share the working folder, environment variables and the taskbar stand-in's state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

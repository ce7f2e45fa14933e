using Xunit;

// The game tests share one window, one GPU device and the engine's singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

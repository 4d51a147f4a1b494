using Xunit;

// The game keeps its databases and the engine stand-in its scene in static singletons, as the program
// does: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

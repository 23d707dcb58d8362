using Xunit;

// The tests start servers, stand-in processes and whole services; run side by side on a small
// machine they starve each other's timings, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

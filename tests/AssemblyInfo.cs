using Xunit;

// The library keeps its store connection and provider settings in statics: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

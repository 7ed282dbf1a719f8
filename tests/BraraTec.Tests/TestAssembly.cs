using Xunit;

// The programs' entry points configure process-wide logging and environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

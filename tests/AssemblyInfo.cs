using Xunit;

// Settings, tracing and pipe names are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The platforms under test browse one shared loopback (mDNS) and the fan stand-ins answer it: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The service's settings, program data folder and recorder stand-in are process-wide, so the
// tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

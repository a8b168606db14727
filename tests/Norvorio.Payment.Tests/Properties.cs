// The service binds its gateway per request on one shared resolver (Application_BeginRequest), so
// calls of different clients must not run at the same time: the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

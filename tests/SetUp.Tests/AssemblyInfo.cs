// The set-up keeps its state in singletons, the host stand-in's settings and per-user files: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

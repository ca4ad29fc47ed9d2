// The program keeps its settings, history and schedule in per-user files: tests of it run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

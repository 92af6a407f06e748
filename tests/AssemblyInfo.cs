// The tests swap Console.Out and TMPDIR, so none may run beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

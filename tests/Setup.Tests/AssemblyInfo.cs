// The tests share the registry and the branding singleton.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The hosts these tests start hold one machine-wide single-instance mutex and share the GPU stand-ins' state, so
// the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

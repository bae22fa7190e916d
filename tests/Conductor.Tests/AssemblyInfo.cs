// Tests run one at a time: several point HOME (Conductor's home folder) at a temporary folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The service listens on fixed ports and pipes: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

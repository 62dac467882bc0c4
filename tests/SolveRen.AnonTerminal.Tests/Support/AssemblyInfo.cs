// Avalonia's headless session resets Dispatcher.UIThread for each Dispatch; view models driven by
// other test classes reach the same dispatcher, so the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

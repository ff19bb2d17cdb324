using Xunit;

// Windows Forms dialogs and the static state of the library are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

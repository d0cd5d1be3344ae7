using Xunit;

// Parallel WinForms tests crash libgdiplus.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The tests start processes (ffmpeg, mono, Xvfb) and local servers; Mono runs them more reliably one
// class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

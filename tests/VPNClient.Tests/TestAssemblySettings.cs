// The program keeps its settings, session and state in one user profile; tests share it, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// The stand-ins are set up before any test (WindowTests.cs).
[assembly: Xunit.TestFramework("VPNClient.Tests.StandInsFramework", "VPNClient.Tests")]

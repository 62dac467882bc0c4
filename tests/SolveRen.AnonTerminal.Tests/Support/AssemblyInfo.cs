// Avalonia's headless session resets Dispatcher.UIThread for each Dispatch; a thread that reads it while the
// session sets it up again leaves a dispatcher without the headless platform. View models driven by other test
// classes reach the same dispatcher, so the classes run one after another, and their work ends with the test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One headless session for every UI test (HeadlessUnitTestSession.StartNew can hand back a session whose Dispose throws).
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SolveRen.AnonTerminal.Tests.Build.AppTests))]

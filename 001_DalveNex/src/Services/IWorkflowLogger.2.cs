namespace DalveNex.Services;

/// <summary>
/// Progress reporting for a workflow run, one call per stage, from Started through Completed or
/// Failed.
/// </summary>
internal interface IWorkflowLogger
{
    void Started(string commandName, string configPath);
    void LoadedConfig(string workDir);
    void RunningLuban();
    void ScanningSource();
    void StagingSnapshot(int codeFiles, int dataFiles);
    void AcquiringLocks();
    void ApplyingTransaction();
    void Completed(TimeSpan elapsed);
    void Failed(string message);
}

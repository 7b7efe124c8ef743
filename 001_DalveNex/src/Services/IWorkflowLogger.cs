/*
 * Stage callbacks for a generation run, from start through staging, locking and applying to one
 * final completed or failed report.
 */
namespace DalveNex.Services;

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

/*
 * Reports that an update and its rollback both failed, bundling the collected failures and
 * exposing the absolute path of the kept recovery backup.
 */
namespace DalveNex.Services;

internal sealed class ManagedFileRecoveryException : AggregateException
{
    public ManagedFileRecoveryException(string recoveryBackupPath, IEnumerable<Exception> failures)
        : base($"Managed file update and rollback both failed. Recovery backup retained at '{Path.GetFullPath(recoveryBackupPath)}'.", failures)
    {
        // Resolved against the current directory at construction, matching the path in the
        // message.
        RecoveryBackupPath = Path.GetFullPath(recoveryBackupPath);
    }

    public string RecoveryBackupPath { get; }
}

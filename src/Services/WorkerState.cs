namespace SyneFen.Services
{
    /// <summary>Estado de um SyncWorker, exibido na lista de pares e na bandeja.</summary>
    public enum WorkerState
    {
        Disabled,
        Stopped,
        Watching,
        Syncing,
        SourceMissing,
        Error
    }
}

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

public enum TransferFilesState
{
    NotStarted,
    CreatingJob,
    TransmittingFiles
}

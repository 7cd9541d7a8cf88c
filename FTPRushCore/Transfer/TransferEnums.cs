namespace FTPRushCore.Transfer
{
    public enum TransferType { Upload, Download, ServerToServer }

    public enum TransferState { Queued, Transfering, Finished, Failed, Skipped, Stopped }
}

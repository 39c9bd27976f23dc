namespace PriteTro.Storage.Journal;

/// <summary>How a pass ended; the tray shows one sentence for each.</summary>
public enum PassState
{
    Done,
    Stopped,
    Offline,
    NeedLogin,
    OtherAccount,
    ConfirmDelete,
    AllowanceUsed,
    CapReached,
    StorageRefused,
    DiskFull,
    CloudFull,
    Failed,
}

namespace DalroLia.Core.Vault;

/// <summary>Доступ движка хранилища к удалённому хранилищу.</summary>
public interface IVaultRemote
{
    /// <summary>Забирает записи из удалённого хранилища.</summary>
    Task<IReadOnlyList<VaultRemoteItem>> PullAsync(CancellationToken cancellationToken = default);

    /// <summary>Отправляет записи в удалённое хранилище.</summary>
    Task PushAsync(IReadOnlyList<VaultRemoteItem> items, CancellationToken cancellationToken = default);

    /// <summary>Выгружает файл карты.</summary>
    Task UploadFileAsync(Guid cardId, Guid fileId, string fileName, string mime, byte[] data, CancellationToken cancellationToken = default);

    /// <summary>Скачивает файл в массив.</summary>
    Task<byte[]> DownloadFileAsync(Guid fileId, CancellationToken cancellationToken = default);

    /// <summary>Удаляет файл в удалённом хранилище.</summary>
    Task DeleteFileAsync(Guid fileId, CancellationToken cancellationToken = default);
}

/// <summary>Даёт текущий доступ к удалённому хранилищу.</summary>
public interface IVaultRemoteProvider
{
    /// <summary>Возвращает текущий доступ к удалённому хранилищу.</summary>
    Task<IVaultRemote> GetAsync(CancellationToken cancellationToken = default);
}

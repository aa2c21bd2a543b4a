using DalroLia.Core.Entities;

namespace DalroLia.Core.Vault;

/// <summary>Хранилище карт.</summary>
public interface IVaultService
{
    /// <summary>Хранимые карты.</summary>
    Task<IReadOnlyList<VaultCardEntity>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Сохраняет карту; <paramref name="addFiles"/> — пути файлов, которые к ней добавить.</summary>
    Task SaveAsync(VaultCardEntity card, IEnumerable<string>? addFiles = null, CancellationToken cancellationToken = default);

    /// <summary>Возвращает путь к локальной копии файла, вложенного в карту.</summary>
    Task<string> GetFilePathAsync(Guid cardId, Guid fileId, CancellationToken cancellationToken = default);

    /// <summary>Удаляет карту.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Синхронизирует карты с удалённым хранилищем.</summary>
    Task<VaultSyncResult> SyncAsync(CancellationToken cancellationToken = default);

    /// <summary>Извлекает карту из текста.</summary>
    Task<VaultCardEntity> ExtractAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>Ищет карты в письмах.</summary>
    Task<IReadOnlyList<VaultCardEntity>> ScanMailsAsync(DateTime today,
        int maxMails, IProgress<(int Done, int Total)>? progress = null, CancellationToken cancellationToken = default);
}

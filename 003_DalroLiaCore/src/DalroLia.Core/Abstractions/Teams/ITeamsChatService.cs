using DalroLia.Core.Chat;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Teams;

/// <summary>Фасад движка Teams-чатов: то, что WPF-вью-модель и Web-фасад зовут одинаково,
/// и ничего не знают о Graph.</summary>
public interface ITeamsChatService
{
    /// <summary>Состояние синхронизации, без сетевых вызовов.</summary>
    Task<TeamsSyncStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Аккаунты Microsoft 365, привязанные к почтовым учёткам.</summary>
    Task<IReadOnlyList<TeamsM365Account>> ListAccountsAsync(CancellationToken cancellationToken = default);

    /// <summary>Чаты списком.</summary>
    Task<IReadOnlyList<TeamsChatListItem>> ListChatsAsync(CancellationToken cancellationToken = default);

    /// <summary>Чаты деревом по аккаунтам.</summary>
    Task<IReadOnlyList<ChatTreeNode>> GetAccountTreeAsync(CancellationToken cancellationToken = default);

    /// <summary>Чат с последними сообщениями.</summary>
    Task<TeamsChatDetail> GetChatAsync(Guid chatId, CancellationToken cancellationToken = default);

    /// <summary>Фоновый проход синхронизации.</summary>
    Task<TeamsSyncResult> SyncAsync(CancellationToken cancellationToken = default);

    /// <summary>Ручное обновление.
    /// См. <see cref="TeamsSyncResult.NeedsAuth"/>.</summary>
    Task<TeamsSyncResult> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Свежее по одному чату.</summary>
    Task<TeamsSyncResult> RefreshChatAsync(Guid chatId, CancellationToken cancellationToken = default);

    /// <summary>Следующая страница назад в том самом чате. Возвращает, сколько сообщений прибавилось;
    /// 0 — истории больше нет (<see cref="TeamsChat.HistoryComplete"/>).</summary>
    Task<int> LoadOlderMessagesAsync(Guid chatId, CancellationToken cancellationToken = default);

    /// <summary>Отправка сообщения. Одно сообщение: текст <paramref name="bodyText"/> ИЛИ набор
    /// файлов <paramref name="files"/>.</summary>
    Task<TeamsSendResult> SendMessageAsync(
        Guid chatId,
        string? bodyText,
        bool formatted = false,
        IReadOnlyList<TeamsLocalAttachment>? files = null,
        Guid? replyToMessageId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Ставит или снимает реакцию на сообщении; возвращает реакции сообщения.</summary>
    Task<IReadOnlyList<TeamsReaction>> ToggleReactionAsync(Guid messageId, string emoji, CancellationToken cancellationToken = default);

    /// <summary>Недавние эмодзи, недавние вперёд.</summary>
    Task<IReadOnlyList<string>> GetRecentEmojisAsync(CancellationToken cancellationToken = default);

    /// <summary>Отмечает эмодзи как недавно выбранную.</summary>
    Task RememberEmojiAsync(string emoji, CancellationToken cancellationToken = default);

    /// <summary>Перезаписывает текст своего сообщения.</summary>
    Task EditMessageAsync(Guid messageId, string newText, CancellationToken cancellationToken = default);

    /// <summary>Мягко удаляет своё сообщение.</summary>
    Task DeleteMessageAsync(Guid messageId, CancellationToken cancellationToken = default);

    /// <summary>Создаёт беседу; возвращает её id.</summary>
    Task<Guid> CreateChatAsync(TeamsNewChatRequest request, CancellationToken cancellationToken = default);

    /// <summary>Обеспечивает локальную копию вложения и возвращает путь к ней.</summary>
    Task<string> EnsureAttachmentFileAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    /// <summary>Авторизует аккаунт Microsoft 365 почтовой учётки.</summary>
    Task AuthorizeAsync(Guid mailAccountId, bool includeFiles, CancellationToken cancellationToken = default);

    /// <summary>Отмечает чат прочитанным.</summary>
    Task MarkChatReadAsync(Guid chatId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Name is a compile-time constant, so assemblies that use it get the string copied in when they
/// are built. After a change, those assemblies must be rebuilt too, or they keep comparing against
/// the old value.
/// </summary>
public static class TeamsChannel
{
    public const string Name = "teams";
}

/// <summary>
/// Members take implicit values in declaration order. Inserting a member or reordering them changes
/// the number behind any value already stored or passed as an integer, so new members belong at the
/// end.
/// </summary>
public enum TeamsMessageScroll
{
    /// <summary>
    /// Keep is 0, so default(TeamsMessageScroll) and any field left unset mean Keep, never Bottom.
    /// </summary>
    Keep,
    Bottom,
}

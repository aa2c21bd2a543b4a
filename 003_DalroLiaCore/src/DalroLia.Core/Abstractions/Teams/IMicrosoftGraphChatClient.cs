using DalroLia.Core.Entities;

namespace DalroLia.Core.Teams;

/// <summary>Сетевой уровень чатов Microsoft Graph. В тестах реализация подменяется
/// закреплёнными ответами.</summary>
public interface IMicrosoftGraphChatClient
{
    /// <summary>/me — чей это аккаунт (UserPrincipalName).</summary>
    Task<GraphMe> GetMeAsync(TeamsM365Account account, CancellationToken cancellationToken = default);

    /// <summary>Чаты аккаунта вместе с их участниками.</summary>
    Task<IReadOnlyList<GraphChatDto>> ListChatsAsync(TeamsM365Account account, CancellationToken cancellationToken = default);

    /// <summary>Сообщения чата. <paramref name="nextLink"/> null — последняя страница;
    /// не null — страница по той ссылке, что отдал Graph.</summary>
    Task<GraphPage<GraphChatMessageDto>> ListMessagesAsync(
        TeamsM365Account account,
        string chatId,
        string? nextLink,
        CancellationToken cancellationToken = default);

    /// <summary>Сообщения чата, изменённые после <paramref name="since"/>.</summary>
    Task<IReadOnlyList<GraphChatMessageDto>> ListMessagesModifiedSinceAsync(
        TeamsM365Account account,
        string chatId,
        DateTimeOffset since,
        CancellationToken cancellationToken = default);

    /// <summary>Создаёт беседу: <c>POST /chats</c>. <paramref name="topic"/> пуст = имя не задавать.</summary>
    /// <param name="memberAddresses">адреса участников, кроме самой учётки.</param>
    /// <returns>id созданного чата.</returns>
    Task<string> CreateChatAsync(
        TeamsM365Account account,
        IReadOnlyList<string> memberAddresses,
        string? topic,
        CancellationToken cancellationToken = default);

    /// <summary>Отправляет сообщение: <c>POST /chats/{id}/messages</c> —
    /// текст ИЛИ <paramref name="files"/>; <paramref name="reply"/> — сообщение, на которое это ответ.</summary>
    Task<GraphSendOutcome> SendMessageAsync(
        TeamsM365Account account,
        string chatId,
        string text,
        bool html,
        IReadOnlyList<TeamsLocalAttachment> files,
        GraphReplyReference? reply = null,
        CancellationToken cancellationToken = default);

    /// <summary>Редактирует текст сообщения: <c>PATCH /chats/{cId}/messages/{mId}</c>.</summary>
    Task EditMessageAsync(
        TeamsM365Account account,
        string chatId,
        string messageId,
        string text,
        bool html,
        GraphReplyReference? reply = null,
        CancellationToken cancellationToken = default);

    /// <summary>Ставит (<paramref name="set"/>) или снимает реакцию <paramref name="emoji"/> на сообщении.</summary>
    Task SetReactionAsync(
        TeamsM365Account account,
        string chatId,
        string messageId,
        string emoji,
        bool set,
        CancellationToken cancellationToken = default);

    /// <summary>Мягко удаляет своё сообщение: <c>POST /chats/{cId}/messages/{mId}/softDelete</c>.</summary>
    Task DeleteMessageAsync(
        TeamsM365Account account,
        string chatId,
        string messageId,
        CancellationToken cancellationToken = default);

    /// <summary>Байты вложения.</summary>
    Task<byte[]> DownloadAttachmentAsync(
        TeamsM365Account account,
        GraphAttachmentDto attachment,
        CancellationToken cancellationToken = default);

    /// <summary>Авторизует аккаунт, если авторизации нет или она просрочена.</summary>
    Task AuthorizeAsync(TeamsM365Account account, bool includeFiles, CancellationToken cancellationToken = default);
}

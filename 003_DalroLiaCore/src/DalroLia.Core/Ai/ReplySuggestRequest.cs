using System;

namespace DalroLia.Core.Ai;

/// <summary>
/// Metadaten für einen Mailantwort-Vorschlagsaufruf, bezogen auf einen Thread
/// (<see cref="ThreadId"/>) oder eine Mitteilung (<see cref="SourceMessageId"/>).
/// </summary>
public sealed class ReplySuggestRequest
{
    /// <summary>Thread-Schlüssel; null, wenn stattdessen <see cref="SourceMessageId"/> genutzt wird.</summary>
    public Guid? ThreadId { get; set; }

    /// <summary>Mitteilungs-Schlüssel; null, wenn stattdessen <see cref="ThreadId"/> genutzt wird.</summary>
    public Guid? SourceMessageId { get; set; }

    /// <summary>Betreff, falls er von der Eingangsmitteilung abweichen soll (leer = bisheriger Betreff).</summary>
    public string SubjectOverride { get; set; }

    /// <summary>Eingangstext, falls er von der Eingangsmitteilung abweichen soll (leer = bisheriger Text).</summary>
    public string IncomingTextOverride { get; set; }

    /// <summary>
    /// Free-text instruction for the suggestion. Unlike Channel it has no default and stays null
    /// until it is set.
    /// </summary>
    public string UserInstruction { get; set; }

    /// <summary>Kanal; Vorbelegung ist „email“.</summary>
    public string Channel { get; set; } = "email";
}

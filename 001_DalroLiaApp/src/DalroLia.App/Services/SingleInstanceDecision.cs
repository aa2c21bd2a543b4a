namespace DalroLia.App.Services;

/// <summary>
/// Entscheidung beim Start, wenn die Einzelinstanz-Sperre geprüft ist: wer den Empfang übernimmt und
/// ob dieser Prozess weiterläuft. Ohne Windows-Aufrufe, damit die Regeln für sich prüfbar bleiben.
/// </summary>
public static class SingleInstanceDecision
{
    /// <summary>Begründung für das Startprotokoll.</summary>
    /// <param name="ownsMutex">Dieser Prozess hält die Sperre.</param>
    /// <param name="abandoned">Die Sperre war von einer abgestürzten Instanz verlassen.</param>
    /// <param name="peerShown">Die laufende Instanz hat bestätigt, dass sie ihr Fenster zeigt.</param>
    public static string Explain(bool ownsMutex, bool abandoned, bool peerShown)
    {
        if (ownsMutex)
        {
            return abandoned
                ? "Vorige Instanz war beendet; lokaler Start verarbeitet den Empfang."
                : "diese Instanz ist der genau eine Hintergrundempfänger.";
        }

        return peerShown
            ? "Laufende Instanz zeigt ihr Fenster; dieser Start beendet sich."
            : "Laufende Instanz hält die Sperre, hat ihr Fenster aber nicht bestätigt.";
    }

    /// <summary>
    /// True, wenn dieser Prozess weiterlaufen soll. Hat die laufende Instanz ihr Fenster gezeigt, endet
    /// der zweite Start. Antwortet sie nicht, startet dieser trotzdem (sonst sähe der Nutzer kein Fenster),
    /// aber ohne Empfang: der bleibt bei der Instanz mit der Sperre.
    /// </summary>
    public static bool KeepProcessAlive(bool ownsMutex, bool abandoned, bool peerShown, ref string reason)
    {
        if (ownsMutex)
        {
            return true;
        }

        if (peerShown)
        {
            return false;
        }

        reason += " Dieser Start öffnet ein eigenes Fenster ohne Empfang.";
        return true;
    }
}

namespace DalroLia.Core.Teams;

/// <summary>Warum ein Microsoft-365-Konto nicht mit Graph sprechen kann.</summary>
public enum GraphAuthFailure
{
    /// <summary>Keine Zugangsdaten oder kein Token: das Konto muss sich (neu) anmelden.</summary>
    SignInRequired,

    /// <summary>Die Zustimmung zu den angefragten Berechtigungen fehlt.</summary>
    ConsentRequired,

    /// <summary>Das Token trägt nicht alle Berechtigungen, die der Aufruf braucht.</summary>
    MissingPermission,

    /// <summary>Die Microsoft-Anmeldung selbst steht nicht zur Verfügung.</summary>
    Unavailable,
}

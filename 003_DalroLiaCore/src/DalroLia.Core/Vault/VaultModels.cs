namespace DalroLia.Core.Vault;

/// <summary>Eine Karte, wie der Server sie liefert: Kennung, Stand, Löschmarke und die Karte als Inhalt.</summary>
public sealed record VaultRemoteItem(Guid Id, long UpdatedAtMs, bool Deleted, string? Data);

/// <summary>
/// Plain counts for one sync run. Zero is valid for both.
/// </summary>
public sealed record VaultSyncResult(int Pulled, int Pushed);

/*
 * Checks a sender against the VIP list and stops at the first entry that matches. An entry matches
 * on an equal canonical address, an equal display name ignoring case, or a display name that
 * contains the VIP address.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// VIP-Absender erkennen: nach Adresse und ohne Unterschied zwischen Klein- und
/// Großschreibung beim Anzeigenamen.
/// </summary>
public static class VipMatch
{
    public static bool IsVip(string? address, string? displayName, IEnumerable<VipSender> vips)
    {
        // Both sides go through the same Canonical function, so an ordinal comparison is enough.
        var addr = Canonical(address);
        var name = (displayName ?? string.Empty).Trim();

        foreach (var vip in vips)
        {
            var vipAddr = Canonical(vip.Address);
            if (vipAddr.Length > 0 && string.Equals(vipAddr, addr, StringComparison.Ordinal))
            {
                return true;
            }

            // Zusätzlich zählt ein übereinstimmender Anzeigename.
            if (name.Length > 0 && !string.IsNullOrWhiteSpace(vip.DisplayName) &&
                string.Equals(name, vip.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (name.Length > 0 && vipAddr.Length > 0 && name.Contains(vipAddr, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// MailAddresses.Normalize is used only when RemoteContentPolicy.NormalizeAddress returns null.
    /// </summary>
    private static string Canonical(string? address) =>
        RemoteContentPolicy.NormalizeAddress(address) ?? MailAddresses.Normalize(address);
}

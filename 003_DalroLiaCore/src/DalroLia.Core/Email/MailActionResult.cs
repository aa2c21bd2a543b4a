/*
 * Tallies a mail action's successes and failures; Ok means zero failures.
 */
namespace DalroLia.Core.Email;

public sealed class MailActionResult
{
    public int Succeeded { get; init; }

    public int Failed { get; init; }

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public bool Ok => Failed == 0;
}

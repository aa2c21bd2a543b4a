/*
 * Result of one unsubscribe attempt: its status, a message, the method used, an optional URI to
 * launch and the attempt id.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Ergebnis eines Abmelde-Versuchs.
/// </summary>
public sealed class UnsubscribeResult
{
	public UnsubscribeAttemptStatus Status { get; init; }
	public string Message { get; init; } = string.Empty;
	public UnsubscribeMethod Method { get; init; }
	public string? LaunchUri { get; init; }
	public Guid? AttemptId { get; init; }
}

/*
 * Record pairing local start and end times with a source and a confidence.
 */
namespace DalroLia.Core.Email;

public sealed record MailDateMatch(
    DateTime StartLocal,
    DateTime EndLocal,
    string Source,
    MailDateConfidence Confidence);

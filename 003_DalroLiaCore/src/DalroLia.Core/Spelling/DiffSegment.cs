namespace DalroLia.Core.Spelling;

/// Ein Abschnitt eines Wortunterschieds: gleich, entfernt oder hinzugefügt.
public sealed record DiffSegment(DiffKind Kind, string Text);

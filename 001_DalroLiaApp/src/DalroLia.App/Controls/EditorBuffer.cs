using DalroLia.Core;

namespace DalroLia.App.Controls;

/// <summary>One editable paragraph: a block's text plus its caret offset. Immutable.</summary>
public sealed record EditorParagraph(string BlockId, string Text, int Caret);

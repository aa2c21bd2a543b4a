namespace DalroLia.Core.Email;

/// <summary>One shortcut row of the help window: key label, action text key and scope text key.</summary>
public sealed record AppShortcut(string KeysLabel, string ActionKey, string ScopeKey);

using System;

namespace DalroLia.Core.Entities;

/// <summary>One local team member for delegation.</summary>
public sealed class TeamMember
{
    /// <summary>
    /// A fresh id is assigned on construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
}

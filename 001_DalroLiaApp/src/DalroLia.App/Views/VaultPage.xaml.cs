/*
 * Records added entries as strings in one list per instance.
 */
using System.Collections.Generic;

namespace DalroLia.App.Views
{
    public sealed class VaultFileEdit
    {
        /// <summary>
        /// No setter, so callers append to this same list rather than replacing it.
        /// </summary>
        public List<string> Added { get; } = new();
    }
}

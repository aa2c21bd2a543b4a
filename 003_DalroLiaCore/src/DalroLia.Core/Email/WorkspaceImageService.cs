using System.Collections.Generic;

namespace DalroLia.Core.Email
{
    /// <summary>
    /// Die Inline-Bilder einer Konversation: je Schlüssel die URL des Bildes.
    /// </summary>
    public sealed class InlineImageSet
    {
        /// <summary>
        /// Looks only at Urls, so a set with a Folder but no URLs counts as empty.
        /// </summary>
        public bool IsEmpty => Urls.Count == 0;

        /// <summary>
        /// Der Cache-Ordner des Satzes.
        /// </summary>
        public string Folder { get; init; } = string.Empty;

        public IReadOnlyDictionary<string, string> Urls { get; init; } = new Dictionary<string, string>();
    }
}

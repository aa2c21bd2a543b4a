namespace DalroLia.Core.Books
{
    /// <summary>
    /// Serverseitige Herkunfts-Hinweise einer HTML-Datei (HTTP-Header): ETag,
    /// Last-Modified, Content-Length. Auf SharePoint sind sie fast immer vorhanden
    /// und ändern sich bei jeder Änderung der Datei – eine signaturfreie
    /// change-detection, die ohne Download der Inhalte greift.
    /// </summary>
    public sealed partial record HtmlServerValidators(
        string? ETag,
        string? LastModified,
        long? ContentLength)
    {
        /// <summary>
        /// True, wenn sich diese Validatoren von denen des gespeicherten Index-
        /// Eintrags unterscheiden – also ein Änderungssignal besteht. Gleichheit
        /// bei jedem der tatsächlich gelieferten Werte bedeutet: unverändert.
        /// </summary>
        public bool DiffersFrom(HtmlLibraryFileState state)
        {
            // A value counts only when both sides have it. If the server sends none of the three,
            // this always reports unchanged.
            if (ETag is not null && state.ETag is not null && ETag != state.ETag)
            {
                return true;
            }

            if (LastModified is not null && state.LastModified is not null
                && LastModified != state.LastModified)
            {
                return true;
            }

            // ContentLength is the last check. Equal or missing lengths mean unchanged.
            return ContentLength is not null && state.ContentLength is not null
                && ContentLength != state.ContentLength;
        }
    }
}

namespace DalroLia.Core.Teams
{
    using System;

    // Pure policy for the Teams chat list and its open-chat view.
    // No I/O, so everything here is unit-testable.

    // Tracks which chat is loaded into the message list and whether a selection-change event is our
    // own doing.
    //
    // Two failure modes this exists to prevent:
    //  - Echoes. Programmatically clearing the selection raised SelectionChanged, started a second
    //    load against whatever was selected after the clear, and could open that second chat too.
    //  - Redundant reloads. A selection event that reports the chat already on screen still re-rendered
    //    the whole message list.
    //
    // Scoped rather than bool + try/finally so the suppression cannot be left set when a caller early-returns.
    public sealed class TeamsSelectionState
    {
        private sealed class Scope : IDisposable
        {
            private TeamsSelectionState _owner;
            private bool _disposed;

            public Scope(TeamsSelectionState owner) { _owner = owner; }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // The counter is decremented at most once per scope, even if Dispose is called
                // twice. Nested scopes stack, so suppression lasts until the outermost one is
                // disposed.
                _owner._suppress--;
            }
        }

        private int _suppress;

        public Guid? SelectedChatId { get; private set; }

        public bool IsSuppressed => _suppress > 0;

        /// <summary>
        /// Select and Clear only record state. A programmatic change must call them itself, because
        /// suppressed events leave SelectedChatId untouched.
        /// </summary>
        public void Select(Guid chatId) => SelectedChatId = chatId;

        public void Clear() => SelectedChatId = null;

        public IDisposable BeginProgrammatic()
        {
            _suppress++;
            return new Scope(this);
        }

        // Resolve a user selection against the state.
        // Returns the chat to load, or null when the selection must be swallowed:
        //  - it is an echo of a programmatic change;
        //  - it names no chat;
        //  - it names the chat already open.
        public Guid? OnUserSelection(Guid? chatId)
        {
            // Suppressed echoes return before the state is read, so they cannot overwrite the
            // selection.
            if (IsSuppressed || chatId == null) return null;

            var id = chatId.Value;
            // Selecting the chat that is already open returns null, so nothing reloads.
            if (SelectedChatId == id) return null;

            SelectedChatId = id;
            return id;
        }
    }
}

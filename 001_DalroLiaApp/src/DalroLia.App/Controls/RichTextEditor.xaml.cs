/*
 * Hosts an HTML mail editor in a WebView2 page and falls back to a plain TextBox when the page
 * cannot start or its process fails. The page talks back through JSON web messages (content,
 * state, snippet, paragraph, file, shortcut, openLink, ready), and the control calls the page's
 * `omers` functions through ExecuteScriptAsync. `_html` holds the current document on the C# side:
 * it is pushed to the page on ready, read back after each scripted edit, and used directly while
 * the page is not ready. Images live in a per-session folder served to the page through a virtual
 * host, and stored HTML swaps those editor URLs for `cid:` references. `_fallback` and `_ready`
 * choose which of the three paths (fallback box, live page, string-only) each public method takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Spelling;
using WinRT.Interop;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace DalroLia.App.Controls;

/// <summary>
/// Der E-Mail-Editor. Er arbeitet auf <i>HTML</i>.
/// </summary>
#pragma warning disable CA  // ConfigureAwait: wir sitzen auf dem UI-Thread
public sealed partial class RichTextEditor : UserControl
{
    /// <summary>
    /// Die Obergrenze für eingebettete Bilder. Sie hier prüfen heißt: Das Bild steht <i>nie</i>
    /// im Dokument, wenn es zu groß ist — nicht erst beim Senden.
    /// </summary>
    private const int MaxImageBytes = 25 * 1024 * 1024;

    /// <summary>Das Dokument, einmal geladen.</summary>
    private static string? s_template;
    /// <summary>
    /// Session folders whose last write time is older than this (two days) are deleted by
    /// DeleteStaleSessionFolders when another editor starts.
    /// </summary>
    private static readonly TimeSpan SessionFolderMaxAge = TimeSpan.FromDays(2);

    /// <summary>Der Ordner der Sitzung unter <c>compose\</c> — leer zu räumen beim Senden oder Verwerfen.</summary>
    private readonly string _sessionFolder;

    /// <summary>Die Signatur des aktuellen Absenders.</summary>
    private string? _signature;

    /// <summary>
    /// Null until Placeholder is set; BuildDocument then uses the localized default text instead.
    /// </summary>
    private string? _placeholder;
    /// <summary>
    /// The document as last known on this side; while the page is not ready it is the only copy,
    /// and OnReadyAsync pushes it into the page.
    /// </summary>
    private string _html = string.Empty;

    /// <summary>Die eingebetteten Bilder der Sitzung, je Dateiname im Sitzungsordner.</summary>
    private readonly Dictionary<string, ComposeAttachment> _images =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Die Textbausteine des Absenders. Leer, solange sie nicht gegeben werden.</summary>
    private Dictionary<string, string> _snippets =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gesetzt beim ersten <i>Loaded</i>; ein zweites <i>Loaded</i> baut nicht noch einmal auf.</summary>
    private bool _initStarted;

    /// <summary>
    /// Set when the page sends "ready" and cleared by ShowFallback; page calls and toolbar commands
    /// are skipped while it is false.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Once set it stays set: ShowFallback returns early on a second call and nothing clears it.
    /// </summary>
    private bool _fallback;

    /// <summary>
    /// Gesetzt, solange der Editor das Feld selbst beschreibt — dann ist <i>TextChanged</i> des Felds
    /// kein Tastenanschlag des Nutzers.
    /// </summary>
    private bool _suppressFallbackChanged;

    /// <summary>
    /// Keeps a shortcut message and a toolbar click from opening two link dialogs at once.
    /// </summary>
    private bool _linkDialogOpen;

    /// <summary>Sperre gegen einen zweiten Textbaustein, solange einer eingesetzt wird.</summary>
    private int _snippetGate;

    /// <summary>
    /// Forwards to the header TextBlock; null becomes an empty string.
    /// </summary>
    public string Header
    {
        get => HeaderText.Text;
        set => HeaderText.Text = value ?? string.Empty;
    }

    /// <summary>Höhe des Editors.</summary>
    public double EditorHeight
    {
        get => EditorHost.Height;
        set => EditorHost.Height = value;
    }

    /// <summary>
    /// Shown by the visibility of the image button, so reading it reports whether that button is
    /// visible.
    /// </summary>
    public bool AllowImages
    {
        get => ImageButton.Visibility == Visibility.Visible;
        set => ImageButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Stored for BuildDocument and also copied to the fallback box, so both editors show the same
    /// hint.
    /// </summary>
    public string Placeholder
    {
        get => _placeholder ?? string.Empty;
        set
        {
            _placeholder = value;
            FallbackBox.PlaceholderText = value ?? string.Empty;
        }
    }

    /// <summary>Der Baustein-Vorrat des Absenders. Ohne ihn gibt es im Dokument keinen Tab-Treffer.</summary>
    public void SetSnippets(IReadOnlyDictionary<string, string> snippets)
    {
        // Copies the given entries into a case-insensitive dictionary, so later changes to the
        // caller's dictionary do not reach the editor.
        _snippets = new Dictionary<string, string>(snippets, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Versucht, einen getippten Textbaustein im Absatz einzusetzen — immer nur einen zugleich.
    /// </summary>
    public bool TryExpandTypedTrigger(string? blockId, string text, int caret)
    {
        // Takes the gate atomically from 0 to 1; if another snippet is still being applied, this
        // trigger is ignored and reported as not handled.
        if (Interlocked.CompareExchange(ref _snippetGate, 1, 0) != 0) return false;
        // On no match the gate is released here, because ApplySnippetAsync, which normally
        // releases it in its finally block, is never started.
        if (!SnippetExpander.TryExpand(text, caret, _snippets, triggerInserted: true, out var edit))
        {
            _snippetGate = 0;
            return false;
        }
        // Fire-and-forget: the method returns true at once and ApplySnippetAsync releases the gate
        // when it finishes, whether it succeeds or throws.
        _ = ApplySnippetAsync(blockId, text, edit);
        return true;
    }

    /// <summary>
    /// Raised after user typing, snippet expansion, corrections, inserted text and
    /// SetUserTextAsync; ReadBackAsync alone does not raise it.
    /// </summary>
    public event EventHandler? ContentChanged;

    /// <summary>
    /// <b>Der Absatz am Zeiger</b>: <i>Block</i> der Absatz, <i>Text</i> dessen Inhalt, <i>Caret</i> die
    /// Zeichenposition im Absatz.
    /// </summary>
    public event EventHandler<EditorParagraph>? ParagraphEdited;

    /// <summary>Eine abgelegte Datei, die kein Inline-Bild ist; der Editor legt sie nur im Sitzungsordner ab.</summary>
    public event EventHandler<ComposeAttachment>? AttachmentDropped;

    /// <summary>Hinweise an den Nutzer, etwa zu zu großen Dateien.</summary>
    public event EventHandler<string>? StatusMessage;

    /// <summary>Zählt jede Änderung seit dem Start.</summary>
    public int ChangeCount { get; private set; }

    /// <summary>Fertig — bedienbar im Rich-Text oder im Zeilenfeld.</summary>
    public bool IsInitialized => _ready || _fallback;

    /// <summary>Meldet, dass der Editor bedienbar ist.</summary>
    public event EventHandler? Initialized;

    /// <summary>
    /// True even before the page is ready, as long as the fallback has not been triggered.
    /// </summary>
    public bool IsRich => !_fallback;

    /// <summary>Das HTML mit <c>cid:</c>-Verweisen auf die Bilder; im Fallback <c>null</c>.</summary>
    public string? StoredHtml => _fallback ? null : ComposeHtml.ToCidReferences(_html, FileToContentId());

    /// <summary>
    /// In rich mode the text is derived from StoredHtml, so image references appear in their `cid:`
    /// form.
    /// </summary>
    public string PlainText => _fallback
        ? FallbackBox.Text ?? string.Empty
        : ComposeHtml.ToPlainText(StoredHtml);

    /// <summary>
    /// Rich mode asks ComposeHtml about the cached `_html`, which may lag behind the page until
    /// FlushAsync is called.
    /// </summary>
    public bool IsBlank => _fallback
        ? string.IsNullOrWhiteSpace(FallbackBox.Text)
        : ComposeHtml.IsBlank(_html);

    /// <summary>
    /// Die hier eingefügten Bilder, die das Dokument noch referenziert — ein entferntes Bild wird
    /// <i>nicht</i> verschickt.
    /// </summary>
    public IReadOnlyList<ComposeAttachment> InlineAttachments => _fallback
        ? new List<ComposeAttachment>()
        : _images.Where(p => _html.Contains(Uri.EscapeDataString(p.Key), StringComparison.OrdinalIgnoreCase))
                 .Select(p => p.Value)
                 .ToList();

    /// <summary>
    /// Imports each inline image into the session folder, builds a map from normalized Content-ID
    /// to the new file name, then rewrites the document's `cid:` references to that map. Stored
    /// HTML is sanitized; without it the document is built from the plain draft plus signature.
    /// Images whose file is missing or that are not inline are skipped, and their references stay
    /// untouched.
    /// </summary>
    public void Load(
        string? storedHtml,
        string? plainText,
        IEnumerable<ComposeAttachment>? inlineImages,
        string? signature)
    {
        // Remembered so a later SetSignatureAsync knows which signature to strip.
        _signature = signature;
        var byContentId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in inlineImages ?? [])
        {
            var fileName = ImportInlineImage(image);
            if (fileName is not null)
            {
                byContentId[InlineImages.NormalizeContentId(image.ContentId)] = fileName;
            }
        }

        var sanitized = !string.IsNullOrWhiteSpace(storedHtml)
            ? ComposeHtml.Sanitize(storedHtml)
            : ComposeHtml.FromPlainDraft(plainText, signature);
        // With no imported images the rewrite is skipped and the sanitized HTML is used as is.
        var document = byContentId.Count == 0
            ? sanitized
            : ComposeHtml.ToEditorReferences(sanitized, byContentId);

        SetContent(document);
    }

    /// <summary>
    /// Lädt ein gespeichertes Dokument — HTML bereinigt, sonst als Text.
    /// </summary>
    public void LoadDocument(string? stored)
    {
        // Das Dokument enthält seine Signaturen selbst; ein Nachtrag muss sie nicht noch einmal zählen.
        _signature = null;
        // Null is treated as empty, which yields whatever FromPlainText makes of an empty string.
        var content = stored ?? string.Empty;
        SetContent(ComposeHtml.LooksLikeHtml(content)
            ? ComposeHtml.Sanitize(content)
            : ComposeHtml.FromPlainText(content));
    }

    /// <summary>
    /// Der gespeicherte Inhalt — HTML, im Fallback der Text; ein leerer Inhalt ergibt <c>null</c>.
    /// </summary>
    public async Task<string?> ReadDocumentAsync()
    {
        // Flushes first so edits still only in the page are part of the result.
        await FlushAsync().ConfigureAwait(true);
        if (_fallback)
        {
            // Line endings are unified to `\n` before trimming; for example "a\r\nb\r" becomes
            // "a\nb".
            var text = (FallbackBox.Text ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        return ComposeHtml.IsBlank(_html) ? null : _html;
    }

    /// <summary>Ersetzt den Inhalt.</summary>
    public void SetContent(string? html)
    {
        // In rich mode before ready, only the field changes; OnReadyAsync pushes it later.
        _html = html ?? string.Empty;
        if (_fallback)
        {
            SetFallbackText(ComposeHtml.ToPlainText(_html));
            return;
        }
        // The push is not awaited; PushHtmlAsync replaces `_html` with the page's normalized
        // version when it answers.
        if (_ready) _ = PushHtmlAsync();
    }

    /// <summary>Der aktuelle Stand im Editor.</summary>
    public string EditorHtml => _html;

    /// <summary>
    /// Liest den Zustand aus der Seite — vor dem Speichern, vor dem Senden, vor dem Verlassen.
    /// </summary>
    public async Task FlushAsync()
    {
        // Nothing to read while the page is not ready or in fallback; `_html` is then already
        // current.
        if (!_ready || _fallback) return;
        var html = await CallAsync<string>("omers.getHtml()").ConfigureAwait(true);
        // A null answer (no CoreWebView2 or a null script result) keeps the cached document; only
        // a real difference counts as a change.
        if (html is not null && html != _html)
        {
            _html = html;
            ChangeCount++;
        }
    }

    /// <summary>Tauscht die Signatur aus.</summary>
    public async Task SetSignatureAsync(string? signature)
    {
        // The old signature is kept so the fallback path can cut exactly that text off the end
        // before appending the new one.
        var oldSignature = _signature;
        _signature = signature;
        if (_fallback)
        {
            SetFallbackText(EmailSignatureService.AppendSignature(
                StripPlainSignature(FallbackBox.Text, oldSignature),
                ComposeHtml.SignaturePlainText(signature)));
        }
        else if (_ready)
        {
            // The page receives the signature as an HTML block; an absent block is sent as an
            // empty string.
            await CallAsync<object?>("omers.setSignature("
                + Js(ComposeHtml.SignatureBlock(signature) ?? string.Empty) + ")").ConfigureAwait(true);
            await ReadBackAsync().ConfigureAwait(true);
        }
        else
        {
            // Before the page is ready the signature is swapped in the cached HTML string, which
            // is pushed on ready.
            _html = ComposeHtml.ReplaceSignature(_html, signature);
        }
        // Counted in every branch, but no ContentChanged is raised here, unlike SetUserTextAsync.
        ChangeCount++;
    }

    /// <summary>Ersetzt den Text des Nutzers über der Signatur.</summary>
    public async Task SetUserTextAsync(string? text)
    {
        // The fallback box is rebuilt as the given text plus the current signature in plain form,
        // replacing whatever the user had typed.
        if (_fallback)
        {
            SetFallbackText(EmailSignatureService.AppendSignature(text, ComposeHtml.SignaturePlainText(_signature)));
        }
        else if (_ready)
        {
            // The text is converted to HTML paragraphs first; the page replaces only the part
            // above the signature.
            await CallAsync<object?>("omers.setUserPart(" + Js(ComposeHtml.FromPlainText(text)) + ")").ConfigureAwait(true);
            await ReadBackAsync().ConfigureAwait(true);
        }
        else
        {
            _html = ComposeHtml.ReplaceUserPart(_html, ComposeHtml.FromPlainText(text));
        }
        ChangeCount++;
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Setzt eine Rechtschreibkorrektur im Absatz ein.</summary>
    public async Task<bool> ApplyCorrectionAsync(SpellSuggestion suggestion, string? blockId)
    {
        // In fallback the suggestion is applied to the whole box text; if it does not apply, the
        // check below returns false because `_ready` is never true in fallback.
        if (_fallback && suggestion.TryApply(FallbackBox.Text ?? string.Empty, out var fixed_, out var caret))
        {
            FallbackBox.Text = fixed_;
            FallbackBox.SelectionStart = Math.Min(caret, fixed_.Length);
            FallbackBox.Focus(FocusState.Programmatic);
            return true;
        }
        if (!_ready) return false;

        // Each edit becomes an anonymous object so the serialized JSON uses the lowercase names
        // start, length and text that the page script reads.
        var edits = SpellEdits.FromSuggestion(suggestion)
            .Select(e => new { start = e.Start, length = e.Length, text = e.Text })
            .ToList();

        // The page gets the block id, the suggestion's start offset and original word, so it can
        // confirm the word is still there before applying the edits; its answer is a bool.
        var script = $"omers.applyEdits({Js(blockId ?? string.Empty)}, {suggestion.Start}, "
            + $"{Js(suggestion.Original)}, {JsonSerializer.Serialize(edits)})";
        // A false or null result leaves `_html` and ChangeCount unchanged.
        var applied = await CallAsync<bool>(script).ConfigureAwait(true);
        if (applied)
        {
            await ReadBackAsync().ConfigureAwait(true);
            ChangeCount++;
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        // Focus returns to the editor in both outcomes so the user can keep typing.
        WebView.Focus(FocusState.Programmatic);
        return applied;
    }

    /// <summary>Fügt Text an der Einfügemarke ein, überschreibt jedoch nie die vorhandenen Zeichen.</summary>
    public async Task InsertTextAsync(string? text)
    {
        if (_fallback)
        {
            // The caret is clamped to the text length so an out-of-range SelectionStart cannot
            // make Insert throw.
            var caret = Math.Clamp(FallbackBox.SelectionStart, 0, (FallbackBox.Text ?? string.Empty).Length);
            FallbackBox.Text = (FallbackBox.Text ?? string.Empty).Insert(caret, text);
            // The caret is placed after the inserted text; for example caret 4 and text "abc" give
            // a new caret of 7.
            FallbackBox.SelectionStart = caret + text.Length;
            FallbackBox.Focus(FocusState.Programmatic);
            return;
        }

        if (!_ready) return;
        // The view is focused first because execCommand inserts at the page's current selection.
        WebView.Focus(FocusState.Programmatic);
        // `insertText` inserts at the caret; the page's selection decides what, if anything, it
        // replaces.
        await CallAsync<object?>("document.execCommand('insertText', false, " + Js(text) + ")").ConfigureAwait(true);
        await ReadBackAsync().ConfigureAwait(true);
        ChangeCount++;
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Löscht den Sitzungsordner samt Bildern und Dateien.</summary>
    public void DeleteSessionFiles()
    {
        // Failures (for example a file still open) are only logged, so callers can call this on
        // send or discard without handling errors.
        try
        {
            // Deletes images and dropped files together, because both live under the session
            // folder.
            if (Directory.Exists(_sessionFolder)) Directory.Delete(_sessionFolder, recursive: true);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Editor-Dateien nicht gelöscht: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the control with the toolbar disabled until the page reports ready, and picks a fresh
    /// session folder under the app data root as `compose\&lt;32 hex digits&gt;`.
    /// </summary>
    public RichTextEditor()
    {
        InitializeComponent();
        SetToolbarEnabled(false);
        // The folder is only named here; InitializeAsync and the image methods create it when
        // needed.
        _sessionFolder = Path.Combine(AppDataPaths.GetRoot(), "compose", Guid.NewGuid().ToString("N"));
        FallbackBox.PreviewKeyDown += FallbackBox_PreviewKeyDown;
        Loaded += RichTextEditor_Loaded;
    }

    /// <summary>
    /// Starts initialization once; Loaded can fire again when the control is re-added to the tree.
    /// </summary>
    private void RichTextEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initStarted) return;
        _initStarted = true;

        // Deferred through the dispatcher so Loaded returns before the WebView2 environment is
        // created.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal,
            () => _ = InitializeAsync());
    }

    /// <summary>
    /// Prepares the session folder, starts a background cleanup of old folders, creates the
    /// WebView2 environment and locks down its settings before loading the page. Any exception on
    /// the way switches to the plain-text fallback with a description of the error.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            Directory.CreateDirectory(_sessionFolder);
            // Runs on a thread-pool thread and is not awaited; it skips this editor's own folder.
            _ = Task.Run(DeleteStaleSessionFolders);

            var environment = await WebView2Environments.GetEmailAsync().ConfigureAwait(true);
            await WebView2Environments.EnsureAsync(WebView, environment).ConfigureAwait(true);

            var core = WebView.CoreWebView2!;
            var settings = core.Settings;
            // Script and web messages are the page's only channel to the control; host objects,
            // dev tools, script dialogs and browser accelerator keys are turned off.
            settings.IsScriptEnabled = true;
            settings.IsWebMessageEnabled = true;
            settings.AreHostObjectsAllowed = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreDefaultContextMenusEnabled = true;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            WebView2Environments.KeepDocumentLight(core);

            // Serves the session folder under the editor image host, which is how images written
            // by InsertImageAsync and ImportInlineImage become visible in the page.
            core.SetVirtualHostNameToFolderMapping(
                ComposeHtml.EditorImageHost, _sessionFolder, CoreWebView2HostResourceAccessKind.Allow);

            core.WebMessageReceived += Core_WebMessageReceived;
            core.NavigationStarting += Core_NavigationStarting;
            core.NewWindowRequested += Core_NewWindowRequested;
            core.ProcessFailed += Core_ProcessFailed;

            // The view is shown before navigation; LoadingText stays until OnReadyAsync hides it.
            WebView.Visibility = Visibility.Visible;
            core.NavigateToString(BuildDocument());
        }
        catch (Exception ex)
        {
            AppLog.Error("WebView", "Rich-Text-Editor konnte nicht gestartet werden.", ex);
            ShowFallback(Strings.Format("Compose_EditorFallback", WebView2Environments.Describe(ex)));
        }
    }

    /// <summary>
    /// Das Dokument — bei jedem Aufbau neu, damit der Nonce frisch ist.
    /// </summary>
    private string BuildDocument()
    {
        // The template is read from the assembly once and shared by every editor instance.
        s_template ??= LoadTemplate();
        // A new GUID's 16 bytes give 24 Base64 characters ending in "=="; trimming and swapping
        // `+` and `/` leaves 22 URL-safe characters.
        var nonce = Convert.ToBase64String(Guid.NewGuid().ToByteArray())
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        var placeholder = string.IsNullOrWhiteSpace(_placeholder)
            ? Strings.Get("Compose_EditorPlaceholder")
            : _placeholder;
        // Both tokens are replaced ordinally, and the placeholder is HTML-encoded so its text
        // cannot change the page markup.
        return s_template
            .Replace("__NONCE__", nonce, StringComparison.Ordinal)
            .Replace("__PLACEHOLDER__", WebUtility.HtmlEncode(placeholder), StringComparison.Ordinal);
    }

    /// <summary>
    /// Throws when the resource is missing; InitializeAsync catches that and shows the fallback.
    /// </summary>
    private static string LoadTemplate()
    {
        using var stream = typeof(RichTextEditor).Assembly.GetManifestResourceStream("RichTextEditor.html")
            ?? throw new InvalidOperationException("RichTextEditor.html ist nicht eingebettet.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Parses each message from the page and dispatches on its "type"; unknown types are ignored.
    /// Malformed JSON, bad Base64 in file messages and any handler error are logged as warnings, so
    /// a single bad message does not end the handler.
    /// </summary>
    private async void Core_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            var raw = args.WebMessageAsJson;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            switch (Str(root, "type"))
            {
                case "content":
                    OnContent(Str(root, "html") ?? string.Empty);
                    break;

                case "state":
                    // Each toolbar toggle mirrors one flag of the page's selection state; a
                    // missing flag reads as false.
                    BoldButton.IsChecked = Bool(root, "bold");
                    ItalicButton.IsChecked = Bool(root, "italic");
                    UnderlineButton.IsChecked = Bool(root, "underline");
                    BulletsButton.IsChecked = Bool(root, "bullets");
                    NumbersButton.IsChecked = Bool(root, "numbers");
                    break;

                case "snippet":
                    TryExpandTypedTrigger(Str(root, "block"), Str(root, "text") ?? string.Empty,
                        root.TryGetProperty("caret", out var caret) && caret.TryGetInt32(out var at) ? at : 0);
                    break;

                case "snippetTab":
                    ExpandTabSnippet(Str(root, "block"), Str(root, "text") ?? string.Empty,
                        root.TryGetProperty("caret", out var tabCaret) && tabCaret.TryGetInt32(out var tabAt) ? tabAt : 0);
                    break;

                case "paragraph":
                {
                    // The handler is copied first so a subscriber removed during the call cannot
                    // null it between check and invoke.
                    var handler = ParagraphEdited;
                    handler?.Invoke(this, new EditorParagraph(
                        Str(root, "block"),
                        Str(root, "text") ?? string.Empty,
                        root.TryGetProperty("caret", out var caretEl) && caretEl.TryGetInt32(out var position) ? position : 0));
                    break;
                }

                case "file":
                    await OnFileAsync(root).ConfigureAwait(true);
                    break;

                case "fileTooLarge":
                {
                    StatusMessage?.Invoke(this, Strings.Format("Compose_FileTooLarge", Str(root, "name")));
                    break;
                }

                case "shortcut":
                    // Only the "link" shortcut is handled; other keys are ignored.
                    if (Str(root, "key") == "link")
                    {
                        await InsertLinkAsync().ConfigureAwait(true);
                    }
                    break;

                case "openLink":
                    await OpenExternalAsync(Str(root, "href")).ConfigureAwait(true);
                    break;

                // Sent by the page when its script is set up; only then can `_html` be pushed and
                // the toolbar enabled.
                case "ready":
                    await OnReadyAsync().ConfigureAwait(true);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("WebView", $"Editor-Nachricht nicht verarbeitet: {ex.Message}");
        }
    }

    private async Task OnReadyAsync()
    {
        // Set before the push so calls made while the push is still running see the page as ready.
        _ready = true;
        await PushHtmlAsync().ConfigureAwait(true);
        LoadingText.Visibility = Visibility.Collapsed;
        SetToolbarEnabled(true);
        Initialized?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Walks only the toolbar's direct children that are controls.
    /// </summary>
    private void SetToolbarEnabled(bool enabled)
    {
        foreach (var child in Toolbar.Children.OfType<Control>())
        {
            child.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Den Stand in die Seite tragen. Die Antwort ist der normalisierte Stand — den nimmt der Editor.
    /// </summary>
    private async Task PushHtmlAsync()
    {
        // Sends the cached document and takes the page's normalized answer, so `_html` matches
        // what the page shows; a null answer keeps the cached value.
        var html = await CallAsync<string>("omers.setHtml(" + Js(_html) + ")").ConfigureAwait(true);
        if (html is not null) _html = html;
    }

    /// <summary>
    /// Handles the page's content message; an identical document is ignored so it does not count as
    /// a change.
    /// </summary>
    private void OnContent(string? html)
    {
        if (html == _html) return;
        _html = html ?? string.Empty;
        ChangeCount++;
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Liest den Stand nach einer Änderung aus der Seite zurück.</summary>
    private async Task ReadBackAsync()
    {
        // Unlike FlushAsync it neither counts a change nor compares; callers count and raise
        // events themselves.
        var html = await CallAsync<string>("omers.getHtml()").ConfigureAwait(true);
        if (html is not null) _html = html;
    }

    /// <summary>
    /// Führt ein Skript in der Seite aus und liest das Ergebnis als JSON; ohne Seite oder bei <c>null</c>
    /// gilt der Vorgabewert.
    /// </summary>
    private async Task<T?> CallAsync<T>(string script)
    {
        // Without a CoreWebView2 the call yields the default of T, which is false for bool and
        // null for strings.
        var core = WebView.CoreWebView2;
        if (core is null) return default;
        // ExecuteScriptAsync returns the script result as JSON text; JavaScript null and undefined
        // both arrive as "null".
        var raw = await core.ExecuteScriptAsync(script);
        return string.IsNullOrEmpty(raw) || raw == "null"
            ? default
            : JsonSerializer.Deserialize<T>(raw);
    }

    /// <summary>
    /// Runs a formatting command in the page, with an optional value, and returns focus to the
    /// editor; does nothing while the page is not ready.
    /// </summary>
    private async Task ExecAsync(string command, string? value = null)
    {
        if (!_ready) return;
        await CallAsync<object?>(value is null
            ? $"omers.exec({Js(command)})"
            : $"omers.exec({Js(command)}, {Js(value)})").ConfigureAwait(true);
        WebView.Focus(FocusState.Programmatic);
    }

    private async void Bold_Click(object sender, RoutedEventArgs e) => await ExecAsync("bold");
    private async void Italic_Click(object sender, RoutedEventArgs e) => await ExecAsync("italic");
    private async void Underline_Click(object sender, RoutedEventArgs e) => await ExecAsync("underline");
    private async void Bullets_Click(object sender, RoutedEventArgs e) => await ExecAsync("insertUnorderedList");
    private async void Numbers_Click(object sender, RoutedEventArgs e) => await ExecAsync("insertOrderedList");
    private async void ClearFormatting_Click(object sender, RoutedEventArgs e) => await ExecAsync("removeFormat");
    private async void Link_Click(object sender, RoutedEventArgs e) => await InsertLinkAsync();

    /// <summary>Dialog <i>Link einfügen</i>.</summary>
    private async Task InsertLinkAsync()
    {
        // Returns at once while not ready or while a dialog is already open.
        if (!_ready || _linkDialogOpen) return;
        _linkDialogOpen = true;
        try
        {
            // The current selection prefills the dialog; a null answer becomes empty.
            var selected = await CallAsync<string?>("omers.selectionText()").ConfigureAwait(true) ?? string.Empty;

            // The URL field is prefilled only if the selection itself is an http, https or mailto
            // URL.
            var urlBox = new TextBox
            {
                Header = Strings.Get("Compose_LinkUrl"),
                PlaceholderText = "https://",
                Text = LooksLikeUrl(selected) ? selected.Trim() : string.Empty
            };
            var textBox = new TextBox
            {
                Header = Strings.Get("Compose_LinkText"),
                Text = selected
            };

            var panel = new StackPanel { Spacing = 12, MinWidth = 360 };
            panel.Children.Add(urlBox);
            // The link-text field appears only without a selection; with a selection the page gets
            // an empty text argument.
            if (selected.Length == 0)
            {
                panel.Children.Add(textBox);
            }

            var dialog = new ContentDialog
            {
                Title = Strings.Get("Compose_InsertLink"),
                Content = panel,
                PrimaryButtonText = Strings.Get("Compose_LinkConfirm"),
                CloseButtonText = Strings.Get("Compose_DiscardCancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            // The URL is normalized even on cancel, but only a confirmed dialog with a usable URL
            // inserts a link.
            var url = NormalizeUrl(urlBox.Text);
            if (result == ContentDialogResult.Primary && url is not null)
            {
                await CallAsync<object?>(
                    $"omers.insertLink({Js(url)}, {Js(selected.Length == 0 ? textBox.Text : string.Empty)})");
            }
            WebView.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Link konnte nicht eingefügt werden: {ex.Message}");
        }
        finally
        {
            _linkDialogOpen = false;
        }
    }

    /// <summary>
    /// Lets the user pick an image file, checks its size against MaxImageBytes and embeds it.
    /// </summary>
    private async void Image_Click(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            foreach (var extension in new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" })
            {
                picker.FileTypeFilter.Add(extension);
            }
            // The picker must be bound to the main window handle before it can be shown from a
            // desktop app.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));

            var file = await picker.PickSingleFileAsync();
            if (file is null || string.IsNullOrEmpty(file.Path)) return;

            // Die Grenze liegt vor dem Einbetten — sonst landet das Bild im Dokument und fliegt
            // beim Prüfen vor dem Senden wieder heraus.
            var bytes = await Task.Run(() => SharedFile.ReadAllBytes(file.Path));
            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes; one byte more and the image is
            // refused with a status message.
            if (bytes.Length > MaxImageBytes)
            {
                StatusMessage?.Invoke(this, Strings.Format("Compose_FileTooLarge", file.Name));
                return;
            }

            // The MIME type comes from the picker's content type if it contains a slash, otherwise
            // from the file extension.
            await InsertImageAsync(file.Name, MimeOf(file.Name, file.ContentType), bytes);
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Bild einfügen", ex);
            StatusMessage?.Invoke(this, Strings.Format("Compose_ImageFailed", ex.Message));
        }
    }

    /// <summary>
    /// Handles a dropped file sent as Base64; inline images go into the document, other files
    /// become attachments written to disk.
    /// </summary>
    private async Task OnFileAsync(JsonElement message)
    {
        // GetFileName strips any directory part of the sent name; a missing name becomes "datei".
        var name = Path.GetFileName(Str(message, "name") ?? "datei");
        var bytes = Convert.FromBase64String(Str(message, "data") ?? string.Empty);
        var mime = MimeOf(name, Str(message, "mime"));

        if (Bool(message, "inline"))
        {
            await InsertImageAsync(name, mime, bytes);
            return;
        }

        // Datei-Anhänge landen in einem eigenen Unterordner der Sitzung.
        var folder = Path.Combine(_sessionFolder, "files", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, string.IsNullOrWhiteSpace(name) ? "datei" : name);
        await File.WriteAllBytesAsync(path, bytes);

        AttachmentDropped?.Invoke(this, new ComposeAttachment
        {
            FileName = name,
            Mime = mime,
            LocalPath = path,
            Size = bytes.LongLength
        });
    }

    /// <summary>
    /// Writes the bytes into the session folder under a unique name, registers the attachment and
    /// asks the page to insert it by its editor URL.
    /// </summary>
    private async Task InsertImageAsync(string name, string mime, byte[] bytes)
    {
        var id = Guid.NewGuid().ToString("N");
        // The name is "img" plus 32 hex digits plus an image extension, for example "img" + id +
        // ".png"; this is also the key in `_images`.
        var file = $"img{id}{ImageExtension(name, mime)}";

        Directory.CreateDirectory(_sessionFolder);
        var path = Path.Combine(_sessionFolder, file);
        await File.WriteAllBytesAsync(path, bytes);

        // The Content-ID shares the same GUID, so the file name and `cid:` reference stay paired
        // when StoredHtml rewrites the document.
        _images[file] = new ComposeAttachment
        {
            FileName = string.IsNullOrWhiteSpace(name) ? file : name,
            Mime = mime,
            LocalPath = path,
            Size = bytes.LongLength,
            ContentId = "img-" + id + "@omers.local"
        };

        // The file name without extension is passed as the image's second argument.
        await CallAsync<object?>($"omers.insertImage({Js(ComposeHtml.EditorImageUrl(file))}, "
            + $"{Js(Path.GetFileNameWithoutExtension(name))})");
        WebView.Focus(FocusState.Programmatic);
    }

    /// <summary>Übernimmt ein gespeichertes Inline-Bild in den Sitzungsordner.</summary>
    private string? ImportInlineImage(ComposeAttachment image)
    {
        // Non-inline attachments and missing files give null, so Load leaves their references out
        // of the map.
        if (!image.IsInline || !File.Exists(image.LocalPath)) return null;
        try
        {
            Directory.CreateDirectory(_sessionFolder);
            var file = $"img{Guid.NewGuid():N}{ImageExtension(image.FileName, image.Mime)}";
            var destination = Path.Combine(_sessionFolder, file);
            // The copy gives the session its own file, so deleting the session folder does not
            // touch the stored original.
            File.Copy(image.LocalPath, destination, overwrite: true);

            _images[file] = new ComposeAttachment
            {
                FileName = image.FileName,
                Mime = image.Mime,
                LocalPath = destination,
                Size = image.Size,
                ContentId = InlineImages.NormalizeContentId(image.ContentId)
            };
            return file;
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Inline-Bild {image.FileName} nicht übernommen: {ex.Message}");
            return null;
        }
    }

    /// <summary>Dateiname → Content-ID der eingebetteten Bilder.</summary>
    private Dictionary<string, string> FileToContentId() =>
        _images.ToDictionary(p => p.Key, p => p.Value.ContentId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lets only empty, about: and data: URIs load in the view; every other navigation is cancelled
    /// and passed to OpenExternalAsync.
    /// </summary>
    private void Core_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        var uri = args.Uri;
        if (string.IsNullOrEmpty(uri)
            || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        args.Cancel = true;
        _ = OpenExternalAsync(uri);
    }

    /// <summary>
    /// New windows are never opened in WebView2; the URI goes through the same scheme filter as
    /// navigations.
    /// </summary>
    private void Core_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        _ = OpenExternalAsync(args.Uri);
    }

    /// <summary>
    /// Render-process exit or hang and browser-process exit switch to the fallback; other failure
    /// kinds are only logged.
    /// </summary>
    private void Core_ProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        AppLog.Error("WebView", $"Editor-Prozess beendet: {args.ProcessFailedKind}");
        if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
            or CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            ShowFallback(Strings.Format("Compose_EditorFallback", args.ProcessFailedKind.ToString()));
        }
    }

    /// <summary>
    /// Hides the page and toolbar, converts the current document to plain text with `cid:`
    /// references, and shows the text box with the hint. It raises Initialized so callers waiting
    /// for a usable editor continue.
    /// </summary>
    private void ShowFallback(string hint)
    {
        if (_fallback) return;
        _fallback = true;
        // Cleared so every rich-mode path treats the page as gone.
        _ready = false;

        WebView.Visibility = Visibility.Collapsed;
        LoadingText.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Collapsed;

        SetFallbackText(ComposeHtml.ToPlainText(ComposeHtml.ToCidReferences(_html, FileToContentId())));
        FallbackBox.Visibility = Visibility.Visible;
        FallbackHint.Text = hint;
        FallbackHint.Visibility = Visibility.Visible;

        Initialized?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Setzt den Text, ohne die Änderung zu melden.</summary>
    private void SetFallbackText(string text)
    {
        // The flag is reset in finally, so an exception from setting Text cannot leave TextChanged
        // muted.
        _suppressFallbackChanged = true;
        try
        {
            FallbackBox.Text = text;
        }
        finally
        {
            _suppressFallbackChanged = false;
        }
    }

    /// <summary>
    /// Tab expands a snippet in the fallback box; held-down repeats are ignored.
    /// </summary>
    private void FallbackBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Tab || e.KeyStatus.RepeatCount > 1) return;

        var text = FallbackBox.Text ?? string.Empty;
        if (!SnippetExpander.TryExpand(text, FallbackBox.SelectionStart, _snippets, triggerInserted: false, out var edit))
        {
            return;
        }

        // Marking the key handled keeps Tab from moving focus once a snippet matched.
        e.Handled = true;
        ApplySnippetToFallback(text, edit);
    }

    /// <summary>
    /// Handles Tab from the page: a match is checked first, then the gate, so a Tab without a match
    /// never takes the gate.
    /// </summary>
    private void ExpandTabSnippet(string? blockId, string text, int caret)
    {
        if (!SnippetExpander.TryExpand(text, caret, _snippets, triggerInserted: false, out var edit))
            {
                return;
            }

        if (Interlocked.CompareExchange(ref _snippetGate, 1, 0) != 0) return;
        _ = ApplySnippetAsync(blockId, text, edit);
    }

    /// <summary>
    /// Applies one snippet edit either to the fallback box or, through the page, to the given
    /// block, and always frees the gate at the end.
    /// </summary>
    private async Task ApplySnippetAsync(string? blockId, string text, SnippetEdit edit)
    {
        try
        {
            // A null block id means the text came from the fallback box, so the edit is applied
            // there.
            if (_fallback || blockId is null)
            {
                ApplySnippetToFallback(text, edit);
                return;
            }
            if (!_ready) return;

            // The typed trigger text is cut from the paragraph with its length clamped; for Start
            // 5, Length 4 and a 7-character text only 2 characters are taken.
            var typed = text.Substring(edit.Start, Math.Min(edit.Length, Math.Max(0, text.Length - edit.Start)));
            var edits = new[] { new { start = edit.Start, length = edit.Length, text = edit.Replacement } };
            // Uses the same applyEdits call as spelling corrections, with the trigger text as the
            // word the page checks for.
            var script = $"omers.applyEdits({Js(blockId)}, {edit.Start}, {Js(typed)}, {JsonSerializer.Serialize(edits)})";
            if (await CallAsync<bool>(script).ConfigureAwait(true))
            {
                await ReadBackAsync().ConfigureAwait(true);
                ChangeCount++;
                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("WebView", $"Textbaustein nicht eingesetzt: {ex.Message}");
        }
        finally
        {
            // Releasing in finally means a failed or skipped expansion never blocks later
            // snippets.
            _snippetGate = 0;
        }
    }

    /// <summary>
    /// Replaces the trigger range with the snippet text, places the caret from the edit and reports
    /// one change.
    /// </summary>
    private void ApplySnippetToFallback(string text, SnippetEdit edit)
    {
        // Remove then Insert at the same start; for text "Hi mfg" with Start 3, Length 3 and
        // replacement "Gruß" the result is "Hi Gruß".
        var replaced = new System.Text.StringBuilder(text)
            .Remove(edit.Start, edit.Length)
            .Insert(edit.Start, edit.Replacement)
            .ToString();

        // Muted so TextChanged does not count this edit; it is counted once below.
        _suppressFallbackChanged = true;
        try
        {
            FallbackBox.Text = replaced;
            FallbackBox.SelectionStart = Math.Min(edit.Caret, replaced.Length);
        }
        finally
        {
            _suppressFallbackChanged = false;
        }
        ChangeCount++;
        ContentChanged?.Invoke(this, EventArgs.Empty);
        FallbackBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Counts user edits in the fallback box; programmatic updates are muted by
    /// `_suppressFallbackChanged`.
    /// </summary>
    private void FallbackBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressFallbackChanged)
        {
            return;
        }
        ChangeCount++;
        ContentChanged?.Invoke(this, EventArgs.Empty);

        // ParagraphEdited is raised only while the box has focus, with no block id, the whole text
        // and the caret.
        if (FallbackBox.FocusState != FocusState.Unfocused)
        {
            ParagraphEdited?.Invoke(this, new EditorParagraph(null, FallbackBox.Text ?? string.Empty, FallbackBox.SelectionStart));
        }
    }

    /// <summary>Trennt die Signatur vom Text im Zeilenfeld.</summary>
    private static string StripPlainSignature(string? body, string? signature)
    {
        var text = body ?? string.Empty;
        signature = ComposeHtml.SignaturePlainText(signature);
        if (string.IsNullOrEmpty(signature)) return text;

        // With plain signature "S", text "Hi\n\n-- \nS" loses the block and becomes "Hi"; text
        // exactly "-- \nS" becomes empty; anything else is returned unchanged.
        var signature_block = "\n\n-- \n" + signature;
        return text.EndsWith(signature_block, StringComparison.Ordinal)
            ? text[..^signature_block.Length]
            : text == "-- \n" + signature ? string.Empty : text;
    }

    /// <summary>Räumt Sitzungsordner auf, die seit zwei Tagen unverändert sind.</summary>
    private void DeleteStaleSessionFolders()
    {
        try
        {
            // The parent of this session's folder is the shared `compose` folder.
            foreach (var folder in Directory.EnumerateDirectories(Path.GetDirectoryName(_sessionFolder)!))
            {
                if (string.Equals(folder, _sessionFolder, StringComparison.OrdinalIgnoreCase)) continue;
                // Age is judged by the folder's own last write time, not by its files.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(folder) > SessionFolderMaxAge)
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Alte Editor-Dateien nicht aufgeräumt: {ex.Message}");
        }
    }

    /// <summary>
    /// Der Link ist dem Anwender überlassen — er landet im Browser und nicht im Editor.
    /// </summary>
    private static async Task OpenExternalAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https" or "mailto"))
        {
            return;
        }
        await Launcher.LaunchUriAsync(uri);
    }

    /// <summary>
    /// True only for an absolute URI after trimming whose scheme is http, https or mailto.
    /// </summary>
    private static bool LooksLikeUrl(string text)
    {
        return Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" or "mailto";
    }

    private static string? NormalizeUrl(string? raw)
    {
        var value = raw?.Trim() ?? string.Empty;
        if (value.Length == 0) return null;
        // A value without a colon is checked as a mail address first, before the https prefix is
        // tried.
        if (!value.Contains(':') && MailAddresses.IsValidAddress(value))
        {
            value = "mailto:" + value;
        }
        else if (!value.Contains("://", StringComparison.Ordinal)
            && !value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            value = "https://" + value;
        }
        return LooksLikeUrl(value) ? value : null;
    }

    /// <summary>
    /// A declared type containing a slash wins; otherwise the extension decides, for example
    /// "a.JPG" gives "image/jpeg" and an unknown extension "application/octet-stream".
    /// </summary>
    private static string MimeOf(string name, string? declared)
    {
        if (!string.IsNullOrWhiteSpace(declared) && declared.Contains('/')) return declared;
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// A known image extension is kept; otherwise the MIME type chooses one, for example
    /// "scan.tiff" with "image/jpeg" gives ".jpg", and an unknown type gives ".png".
    /// </summary>
    private static string ImageExtension(string name, string mime)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp") return ext;
        return mime.ToLowerInvariant() switch
        {
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            "image/webp" => ".webp",
            _ => ".png"
        };
    }

    /// <summary>
    /// Serializes the value as a JSON string so it can be placed into a script as a quoted, escaped
    /// literal; null becomes "".
    /// </summary>
    private static string Js(string? value) => JsonSerializer.Serialize(value ?? string.Empty);

    /// <summary>
    /// Null when the property is missing or is not a JSON string, so numbers or objects read as
    /// absent.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// True only for a JSON true; a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}

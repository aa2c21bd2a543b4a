/*
 * Builds a fixed German emoji catalogue on first use and offers pure helpers over it. Reading
 * Categories runs Build once; Build turns each category's compact pipe-delimited literal into
 * items through Category, and All flattens the result in category and row order. Search and Find
 * walk that flat sequence. Search runs the query and each entry's name plus keywords through Fold,
 * so letter case, umlaut spelling and diacritics do not affect matching. The recents helpers keep
 * a most-recent-first list that is stored as newline-separated text, and InsertAt splices a glyph
 * into text at a clamped caret.
 */
using System.Globalization;
using System.Text;

namespace DalroLia.Core.Teams;

/// <summary>One emoji with its German search words ("gut ok ja zustimmung like").</summary>
public sealed record EmojiItem(string Emoji, string Name, string Keywords);

/// <summary>A picker tab with its key, the tab button's glyph (<c>Icon</c>), its title and its entries.</summary>
public sealed record EmojiCategory(string Key, string Icon, string Title, IReadOnlyList<EmojiItem> Items);

/// <summary>
/// The curated German emoji catalogue behind the chat picker, plus the pure helpers the UI
/// needs: search folding, recents maintenance, and caret-based insertion.
/// </summary>
/// <remarks>
/// A hand-curated set of conversational glyphs with German labels and keywords.
/// </remarks>
public static class EmojiCatalog
{
    /// <summary>How many recently used emoji are kept.</summary>
    public const int MaxRecents = 24;

    /// <summary>
    /// Lazy&lt;T&gt; created from a delegate alone uses ExecutionAndPublication mode, so Build runs
    /// at most once even under concurrent first access through Categories, All, Search or Find. If
    /// Build throws, that exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<EmojiCategory>> Lazy = new(Build);

    /// <summary>Every tab of the catalogue.</summary>
    public static IReadOnlyList<EmojiCategory> Categories => Lazy.Value;

    /// <summary>Flat list of the whole catalogue, for cross-category search.</summary>
    public static IEnumerable<EmojiItem> All => Categories.SelectMany(c => c.Items);

    /// <summary>
    /// The six reactions offered in the quick reaction row.
    /// </summary>
    public static readonly IReadOnlyList<string> QuickReactions =
        new[] { "\U0001F44D", "❤️", "\U0001F602", "\U0001F62E", "\U0001F622", "\U0001F64F" };

    /// <summary>
    /// Case-/umlaut-/diacritic-insensitive match over label and keywords, in catalogue order
    /// with duplicate glyphs removed. An entry whose glyph equals the trimmed query also matches.
    /// Every query term must match, so "daumen hoch" and "hoch daumen" both find 👍. An empty
    /// query yields nothing.
    /// </summary>
    public static IReadOnlyList<EmojiItem> Search(string? query)
    {
        // Fold trims, lower-cases, spells out umlauts and strips combining marks, so "  Hände "
        // becomes "haende". A null or whitespace-only query folds to the empty string, which the
        // next check turns into an empty result.
        var needle = Fold(query);
        if (needle.Length == 0)
            return Array.Empty<EmojiItem>();

        // Only the ASCII space separates terms, and RemoveEmptyEntries drops the gaps left by
        // repeated spaces, so "daumen  hoch" gives ["daumen", "hoch"]. Because the folded needle
        // is trimmed and non-empty, at least one term always exists.
        var terms = needle.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Hits are collected in the order All yields them: category order first, then row order
        // within each literal. That order is the order the picker shows results.
        var hits = new List<EmojiItem>();
        foreach (var item in All)
        {
            // The raw trimmed query is compared with the raw glyph by ordinal equality, without
            // folding. Pasting "👍" therefore finds "Daumen hoch" even though neither its name nor
            // its keywords contain the glyph. Any variation selector has to match exactly.
            if (item.Emoji == query?.Trim())
            {
                hits.Add(item);
                // Skipping the keyword test here keeps an exact glyph hit from going through a
                // second check for the same item.
                continue;
            }
            // Name and keywords are joined with a space, so rows with empty keywords, such as
            // "Kuss", remain searchable by name. Terms never contain spaces, so no term can match
            // across the join between name and keywords.
            var hay = Fold(item.Name + " " + item.Keywords);
            // Ordinal substring matching accepts prefixes and infixes: "lach" hits "Grinsen"
            // through its keyword "lachen". It does not hit "Leichtes Lächeln", because that name
            // folds to "leichtes laecheln". Each term has to occur somewhere, in any order.
            if (terms.All(t => hay.Contains(t, StringComparison.Ordinal)))
                hits.Add(item);
        }
        // DistinctBy keeps the first item for each glyph. If a glyph appears in more than one
        // category, the earliest category's entry, with its name, is the one returned.
        return hits.DistinctBy(h => h.Emoji).ToList();
    }

    /// <summary>The catalogue entry for an exact glyph, or null.</summary>
    public static EmojiItem? Find(string emoji) => All.FirstOrDefault(e => e.Emoji == emoji);

    /// <summary>
    /// Pure MRU update: <paramref name="emoji"/> moves to the front of <paramref name="recents"/>
    /// with duplicates removed and the list capped at <see cref="MaxRecents"/>.
    /// </summary>
    public static IReadOnlyList<string> PushRecent(IEnumerable<string> recents, string emoji) =>
        new[] { emoji }.Concat(recents.Where(r => r != emoji)).Take(MaxRecents).ToList();

    /// <summary>Persistence format: newline-separated, most recent first.</summary>
    public static string SerializeRecents(IEnumerable<string> recents) => string.Join('\n', recents);

    /// <summary>
    /// Reverses SerializeRecents. A null input gives an empty list. TrimEntries removes stray
    /// whitespace such as a carriage return left by CRLF storage, and RemoveEmptyEntries drops
    /// blank lines. Repeats are removed and at most MaxRecents entries are kept, so a hand-edited
    /// or overlong stored value still yields a bounded list without duplicates.
    /// </summary>
    public static IReadOnlyList<string> ParseRecents(string? stored) =>
        (stored ?? string.Empty)
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct()
        .Take(MaxRecents)
        .ToList();

    /// <summary>
    /// Splices <paramref name="emoji"/> into <paramref name="text"/> at the caret, replacing any
    /// non-empty selection. Returns the new text and where the caret lands -- directly after the
    /// inserted glyph. A caret past either end is clamped rather than throwing.
    /// </summary>
    public static (string Text, int Caret) InsertAt(string? text, int selectionStart, int selectionLength, string emoji)
    {
        // A null text is treated as an empty box, so inserting into it yields just the glyph with
        // the caret at emoji.Length.
        var source = text ?? string.Empty;
        // The start is clamped into [0, source.Length]. For "abc", a selectionStart of 10 becomes
        // 3, which appends, and -2 becomes 0, which prepends.
        var start = Math.Clamp(selectionStart, 0, source.Length);
        // The upper bound source.Length - start is never negative, because start was clamped
        // first, so Math.Clamp never sees min greater than max. The selection is cut to what
        // remains: for "abc" with start 1 and length 5, the length becomes 2 and "bc" is replaced.
        // A negative length becomes 0, which means a plain insert.
        var length = Math.Clamp(selectionLength, 0, source.Length - start);

        // Positions count UTF-16 code units. For "Hallo Welt" with start 6 and length 4, inserting
        // "👍" (two code units) yields "Hallo 👍" with the caret at 6 + 2 = 8.
        return (source[..start] + emoji + source[(start + length)..], start + emoji.Length);
    }

    /// <summary>German-friendly normalisation: invariant lower-casing, spelled-out umlauts and
    /// eszett, and (via Unicode decomposition) stripped diacritics, so "ä"/"ae", "ß"/"ss" and
    /// case never matter.</summary>
    private static string Fold(string? value)
    {
        // Null, empty and whitespace-only input all fold to the empty string. Search relies on
        // this for its early exit.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Umlauts and ß are spelled out before decomposition, which would otherwise reduce ä to a.
        var expanded = value.Trim().ToLowerInvariant()
            .Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("ä", "ae", StringComparison.Ordinal)
            .Replace("ö", "oe", StringComparison.Ordinal)
            .Replace("ü", "ue", StringComparison.Ordinal);

        // Lower-casing runs before the umlaut replacements, so "Übelkeit" also becomes
        // "uebelkeit". FormD then splits remaining precomposed letters into a base letter and a
        // combining mark, so "é" becomes "e" plus U+0301, which the loop can drop.
        var decomposed = expanded.Normalize(NormalizationForm.FormD);
        // The capacity comes from the pre-decomposition string and is only a starting size. The
        // builder grows if the decomposed text is longer.
        var builder = new StringBuilder(expanded.Length);
        // The loop walks UTF-16 chars, not code points. Surrogate halves of emoji report the
        // Surrogate category, so they are appended unchanged and their pairs stay intact.
        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            // Only NonSpacingMark chars are dropped. Spacing and enclosing marks survive. The
            // emoji variation selector U+FE0F is also categorised as a non-spacing mark, so it is
            // removed from folded text.
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }
        // FormC recomposes whatever remains, so every folded string ends up in one canonical form.
        // That matters because Search compares folded strings ordinally.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    //=================================================================================================================
    // Catalogue construction (one row per glyph; Name and Keywords feed the case-insensitive search)
    //=================================================================================================================

    private static IReadOnlyList<EmojiCategory> Build() =>
    [
        Category("smileys", "\U0001F600", "Smileys",
            "\U0001F600|Grinsen|lachen froh\n"
            + "\U0001F603|Grinsen mit großen Augen|lachen\n"
            + "\U0001F604|Lachen|froh freude\n"
            + "\U0001F601|Strahlen|zähne grinsen\n"
            + "\U0001F606|Kichern|lachen\n"
            + "\U0001F605|Erleichtert lachen|schweiß puh\n"
            + "\U0001F602|Tränen lachen|lol witz\n"
            + "\U0001F923|Vor Lachen am Boden|rofl\n"
            + "\U0001F642|Leichtes Lächeln|freundlich\n"
            + "\U0001F643|Kopfüber|ironie\n"
            + "\U0001F609|Zwinkern|augenzwinkern\n"
            + "\U0001F60A|Lächeln mit roten Wangen|freundlich glücklich\n"
            + "\U0001F607|Heiligenschein|engel unschuldig\n"
            + "\U0001F970|Verliebt mit Herzen|liebe\n"
            + "\U0001F60D|Herzaugen|liebe verliebt\n"
            + "\U0001F929|Sternaugen|wow begeistert\n"
            + "\U0001F618|Kussmund|kuss\n"
            + "\U0001F617|Kuss|\n"
            + "\U0001F61A|Kuss mit geschlossenen Augen|\n"
            + "\U0001F60B|Lecker|essen schmecken\n"
            + "\U0001F61B|Zunge|\n"
            + "\U0001F61C|Zunge und Zwinkern|verrückt\n"
            + "\U0001F92A|Verrückt|\n"
            + "\U0001F61D|Zunge und zugekniffene Augen|\n"
            + "\U0001F917|Umarmung|knuddeln\n"
            + "\U0001F92D|Hand vorm Mund|kichern oops\n"
            + "\U0001F92B|Pst|leise geheimnis\n"
            + "\U0001F914|Nachdenken|hmm überlegen\n"
            + "\U0001F928|Skeptisch|augenbraue\n"
            + "\U0001F610|Neutral|\n"
            + "\U0001F611|Ausdruckslos|\n"
            + "\U0001F636|Ohne Mund|sprachlos\n"
            + "\U0001F60F|Schmunzeln|süffisant\n"
            + "\U0001F612|Genervt|\n"
            + "\U0001F644|Augenrollen|genervt\n"
            + "\U0001F62C|Grimasse|peinlich\n"
            + "\U0001F60C|Erleichtert|entspannt\n"
            + "\U0001F614|Nachdenklich traurig|\n"
            + "\U0001F634|Schlafen|müde zzz\n"
            + "\U0001F971|Gähnen|müde\n"
            + "\U0001F637|Mundschutz|krank maske\n"
            + "\U0001F912|Fieber|krank\n"
            + "\U0001F915|Kopfverband|verletzt\n"
            + "\U0001F922|Übelkeit|schlecht\n"
            + "\U0001F92E|Erbrechen|\n"
            + "\U0001F975|Hitze|schwitzen heiß\n"
            + "\U0001F976|Kälte|frieren\n"
            + "\U0001F635|Benommen|schwindelig\n"
            + "\U0001F92F|Kopf explodiert|überwältigt wow\n"
            + "\U0001F973|Party|feiern geburtstag\n"
            + "\U0001F60E|Sonnenbrille|cool\n"
            + "\U0001F913|Streber|nerd brille\n"
            + "\U0001F615|Verwirrt|\n"
            + "\U0001F61F|Besorgt|\n"
            + "\U0001F641|Leicht traurig|\n"
            + "\U0001F62E|Überrascht|offener mund staunen\n"
            + "\U0001F62F|Verblüfft|\n"
            + "\U0001F632|Erstaunt|\n"
            + "\U0001F633|Rot werden|peinlich\n"
            + "\U0001F97A|Flehend|bitte\n"
            + "\U0001F626|Entsetzt|\n"
            + "\U0001F627|Ängstlich|\n"
            + "\U0001F628|Furcht|angst\n"
            + "\U0001F630|Kalter Schweiß|besorgt\n"
            + "\U0001F625|Traurig erleichtert|\n"
            + "\U0001F622|Weinen|träne traurig\n"
            + "\U0001F62D|Laut weinen|heulen\n"
            + "\U0001F631|Schreien vor Angst|schock\n"
            + "\U0001F616|Gequält|\n"
            + "\U0001F61E|Enttäuscht|\n"
            + "\U0001F613|Bedrückt|schweiß\n"
            + "\U0001F629|Erschöpft|\n"
            + "\U0001F62B|Müde|\n"
            + "\U0001F624|Schnauben|wütend\n"
            + "\U0001F621|Wütend|sauer\n"
            + "\U0001F620|Verärgert|böse\n"
            + "\U0001F92C|Fluchen|\n"
            + "\U0001F608|Teufel lächelnd|\n"
            + "\U0001F480|Totenkopf|tot\n"
            + "\U0001F4A9|Haufen|kacke\n"
            + "\U0001F921|Clown|\n"
            + "\U0001F47B|Geist|\n"
            + "\U0001F47D|Alien|\n"
            + "\U0001F916|Roboter|"),

        Category("gesten", "\U0001F44B", "Gesten & Personen",
            "\U0001F44D|Daumen hoch|gut ok ja zustimmung like\n"
            + "\U0001F44E|Daumen runter|schlecht nein dislike\n"
            + "\U0001F44C|OK-Zeichen|perfekt\n"
            + "✌️|Victory|frieden\n"
            + "\U0001F91E|Daumen drücken|glück\n"
            + "\U0001F91F|Liebesgeste|\n"
            + "\U0001F918|Rock|\n"
            + "\U0001F919|Ruf mich an|\n"
            + "\U0001F448|Zeigt nach links|\n"
            + "\U0001F449|Zeigt nach rechts|\n"
            + "\U0001F446|Zeigt nach oben|\n"
            + "\U0001F447|Zeigt nach unten|\n"
            + "☝️|Zeigefinger hoch|\n"
            + "✋|Hand|stopp\n"
            + "\U0001F590️|Offene Hand|\n"
            + "\U0001F596|Vulkanier|\n"
            + "\U0001F44B|Winken|hallo tschüss\n"
            + "\U0001F91A|Handrücken|\n"
            + "\U0001F44F|Klatschen|applaus bravo\n"
            + "\U0001F64C|Hände hoch|jubeln\n"
            + "\U0001F450|Offene Hände|\n"
            + "\U0001F932|Hände zusammen|\n"
            + "\U0001F91D|Händedruck|einigung deal\n"
            + "\U0001F64F|Beten|danke bitte hände\n"
            + "✍️|Schreiben|\n"
            + "\U0001F4AA|Bizeps|stark\n"
            + "\U0001F9BE|Roboterarm|\n"
            + "\U0001F440|Augen|schauen\n"
            + "\U0001F441️|Auge|\n"
            + "\U0001F442|Ohr|hören\n"
            + "\U0001F443|Nase|\n"
            + "\U0001F9E0|Gehirn|denken\n"
            + "\U0001F476|Baby|\n"
            + "\U0001F9D1|Person|\n"
            + "\U0001F468|Mann|\n"
            + "\U0001F469|Frau|\n"
            + "\U0001F9D3|Älterer Mensch|\n"
            + "\U0001F64B|Hand heben|melden\n"
            + "\U0001F646|OK-Geste|\n"
            + "\U0001F645|Nein-Geste|\n"
            + "\U0001F926|Facepalm|\n"
            + "\U0001F937|Schulterzucken|keine ahnung\n"
            + "\U0001F481|Informationsschalter|\n"
            + "\U0001F3C3|Rennen|laufen\n"
            + "\U0001F6B6|Gehen|\n"
            + "\U0001F483|Tanzen|\n"
            + "\U0001F57A|Tänzer|"),

        Category("herzen", "❤️", "Herzen & Symbole",
            "❤️|Rotes Herz|liebe\n"
            + "\U0001F9E1|Oranges Herz|\n"
            + "\U0001F49B|Gelbes Herz|\n"
            + "\U0001F49A|Grünes Herz|\n"
            + "\U0001F499|Blaues Herz|\n"
            + "\U0001F49C|Lila Herz|\n"
            + "\U0001F5A4|Schwarzes Herz|\n"
            + "\U0001F90D|Weißes Herz|\n"
            + "\U0001F494|Gebrochenes Herz|\n"
            + "\U0001F495|Zwei Herzen|\n"
            + "\U0001F496|Funkelndes Herz|\n"
            + "\U0001F497|Wachsendes Herz|\n"
            + "\U0001F4AF|Hundert|perfekt\n"
            + "\U0001F4A2|Wut|\n"
            + "\U0001F4A5|Zusammenstoß|bumm\n"
            + "\U0001F4AB|Schwindel|\n"
            + "\U0001F4A6|Schweißtropfen|wasser\n"
            + "\U0001F4A4|Schlaf|zzz\n"
            + "✅|Haken|erledigt fertig ok\n"
            + "✔️|Häkchen|\n"
            + "❌|Kreuz|falsch abbrechen\n"
            + "❎|Kreuz im Kasten|\n"
            + "⚠️|Warnung|achtung\n"
            + "❗|Ausrufezeichen|wichtig\n"
            + "❓|Fragezeichen|frage\n"
            + "‼️|Doppeltes Ausrufezeichen|\n"
            + "⭐|Stern|favorit\n"
            + "\U0001F31F|Leuchtender Stern|\n"
            + "✨|Funkeln|glitzer neu\n"
            + "\U0001F525|Feuer|heiß\n"
            + "⚡|Blitz|schnell\n"
            + "\U0001F389|Konfetti|party glückwunsch\n"
            + "\U0001F38A|Konfettiball|\n"
            + "\U0001F3C6|Pokal|sieg\n"
            + "\U0001F947|Goldmedaille|erster\n"
            + "\U0001F3AF|Volltreffer|ziel\n"
            + "\U0001F680|Rakete|start\n"
            + "\U0001F514|Glocke|benachrichtigung\n"
            + "\U0001F512|Schloss|sicher\n"
            + "\U0001F511|Schlüssel|"),

        Category("tiere", "\U0001F436", "Tiere & Natur",
            "\U0001F436|Hund|\n"
            + "\U0001F431|Katze|\n"
            + "\U0001F42D|Maus|\n"
            + "\U0001F430|Hase|\n"
            + "\U0001F98A|Fuchs|\n"
            + "\U0001F43B|Bär|\n"
            + "\U0001F43C|Panda|\n"
            + "\U0001F428|Koala|\n"
            + "\U0001F981|Löwe|\n"
            + "\U0001F42F|Tiger|\n"
            + "\U0001F42E|Kuh|\n"
            + "\U0001F437|Schwein|\n"
            + "\U0001F438|Frosch|\n"
            + "\U0001F435|Affe|\n"
            + "\U0001F648|Nichts sehen|affe\n"
            + "\U0001F649|Nichts hören|affe\n"
            + "\U0001F64A|Nichts sagen|affe\n"
            + "\U0001F414|Huhn|\n"
            + "\U0001F427|Pinguin|\n"
            + "\U0001F426|Vogel|\n"
            + "\U0001F986|Ente|\n"
            + "\U0001F989|Eule|\n"
            + "\U0001F41D|Biene|\n"
            + "\U0001F98B|Schmetterling|\n"
            + "\U0001F40C|Schnecke|langsam\n"
            + "\U0001F422|Schildkröte|\n"
            + "\U0001F40D|Schlange|\n"
            + "\U0001F419|Krake|\n"
            + "\U0001F420|Fisch|\n"
            + "\U0001F42C|Delfin|\n"
            + "\U0001F433|Wal|\n"
            + "\U0001F984|Einhorn|\n"
            + "\U0001F339|Rose|blume\n"
            + "\U0001F33B|Sonnenblume|\n"
            + "\U0001F337|Tulpe|\n"
            + "\U0001F333|Baum|\n"
            + "\U0001F340|Kleeblatt|glück\n"
            + "\U0001F31E|Sonne|\n"
            + "\U0001F319|Mond|\n"
            + "☁️|Wolke|\n"
            + "\U0001F327️|Regen|\n"
            + "❄️|Schneeflocke|\n"
            + "\U0001F308|Regenbogen|"),

        Category("essen", "\U0001F354", "Essen & Trinken",
            "\U0001F34E|Apfel|\n"
            + "\U0001F34C|Banane|\n"
            + "\U0001F353|Erdbeere|\n"
            + "\U0001F347|Trauben|\n"
            + "\U0001F349|Wassermelone|\n"
            + "\U0001F34B|Zitrone|\n"
            + "\U0001F352|Kirschen|\n"
            + "\U0001F951|Avocado|\n"
            + "\U0001F955|Karotte|\n"
            + "\U0001F33D|Mais|\n"
            + "\U0001F35E|Brot|\n"
            + "\U0001F950|Croissant|\n"
            + "\U0001F968|Brezel|\n"
            + "\U0001F9C0|Käse|\n"
            + "\U0001F373|Spiegelei|frühstück\n"
            + "\U0001F953|Speck|\n"
            + "\U0001F354|Hamburger|\n"
            + "\U0001F35F|Pommes|\n"
            + "\U0001F355|Pizza|\n"
            + "\U0001F32D|Hotdog|\n"
            + "\U0001F32E|Taco|\n"
            + "\U0001F35D|Spaghetti|nudeln\n"
            + "\U0001F363|Sushi|\n"
            + "\U0001F370|Kuchen|torte\n"
            + "\U0001F382|Geburtstagstorte|\n"
            + "\U0001F369|Donut|\n"
            + "\U0001F36A|Keks|\n"
            + "\U0001F36B|Schokolade|\n"
            + "\U0001F37F|Popcorn|\n"
            + "☕|Kaffee|heißgetränk\n"
            + "\U0001F375|Tee|\n"
            + "\U0001F964|Becher mit Strohhalm|\n"
            + "\U0001F37A|Bier|\n"
            + "\U0001F37B|Prost|bier anstoßen\n"
            + "\U0001F942|Sektgläser|anstoßen\n"
            + "\U0001F377|Wein|\n"
            + "\U0001F943|Whisky|"),

        Category("aktivitaeten", "⚽", "Aktivitäten & Reisen",
            "⚽|Fußball|\n"
            + "\U0001F3C0|Basketball|\n"
            + "\U0001F3C8|Football|\n"
            + "\U0001F3BE|Tennis|\n"
            + "\U0001F3D0|Volleyball|\n"
            + "\U0001F3B1|Billard|\n"
            + "\U0001F3AE|Videospiel|zocken\n"
            + "\U0001F3B2|Würfel|spiel\n"
            + "\U0001F3B5|Note|musik\n"
            + "\U0001F3B6|Noten|musik\n"
            + "\U0001F3A7|Kopfhörer|\n"
            + "\U0001F3B8|Gitarre|\n"
            + "\U0001F3AC|Filmklappe|film\n"
            + "\U0001F4F7|Kamera|foto\n"
            + "\U0001F697|Auto|\n"
            + "\U0001F695|Taxi|\n"
            + "\U0001F68C|Bus|\n"
            + "\U0001F686|Zug|bahn\n"
            + "✈️|Flugzeug|reisen\n"
            + "\U0001F6B2|Fahrrad|\n"
            + "⛵|Segelboot|\n"
            + "\U0001F3E0|Haus|zuhause\n"
            + "\U0001F3E2|Bürogebäude|büro\n"
            + "\U0001F3D6️|Strand|urlaub\n"
            + "\U0001F3D4️|Berg|\n"
            + "\U0001F30D|Erde|welt\n"
            + "\U0001F5FA️|Weltkarte|\n"
            + "⏰|Wecker|zeit\n"
            + "⌛|Sanduhr|warten\n"
            + "\U0001F4C5|Kalender|termin datum"),

        Category("objekte", "\U0001F4A1", "Objekte",
            "\U0001F4BB|Laptop|computer\n"
            + "\U0001F5A5️|Desktop|computer bildschirm\n"
            + "⌨️|Tastatur|\n"
            + "\U0001F5B1️|Maus|computer\n"
            + "\U0001F4F1|Smartphone|handy\n"
            + "☎️|Telefon|\n"
            + "\U0001F4DE|Hörer|anruf\n"
            + "\U0001F4E7|E-Mail|mail\n"
            + "✉️|Umschlag|brief mail\n"
            + "\U0001F4E9|Eingehende Nachricht|\n"
            + "\U0001F4CE|Büroklammer|anhang\n"
            + "\U0001F4CC|Pinnnadel|\n"
            + "\U0001F4DD|Notizblock|notiz\n"
            + "\U0001F4C4|Dokument|\n"
            + "\U0001F4C1|Ordner|\n"
            + "\U0001F4CA|Balkendiagramm|statistik\n"
            + "\U0001F4C8|Kurve steigend|wachstum\n"
            + "\U0001F4C9|Kurve fallend|\n"
            + "\U0001F50D|Lupe|suchen\n"
            + "\U0001F4A1|Glühbirne|idee\n"
            + "\U0001F527|Schraubenschlüssel|werkzeug\n"
            + "\U0001F528|Hammer|\n"
            + "⚙️|Zahnrad|einstellungen\n"
            + "\U0001F6E0️|Werkzeuge|\n"
            + "\U0001F4B0|Geldsack|geld\n"
            + "\U0001F4B6|Euro|geld\n"
            + "\U0001F4B3|Kreditkarte|\n"
            + "\U0001F381|Geschenk|\n"
            + "\U0001F6D2|Einkaufswagen|\n"
            + "\U0001F9FE|Beleg|rechnung\n"
            + "\U0001F4E6|Paket|\n"
            + "\U0001F50B|Batterie|\n"
            + "\U0001F50C|Stecker|\n"
            + "\U0001F550|Uhr|zeit")
    ];

    /// <summary>
    /// Each argument literal holds one row per line. The glyph parameter becomes the category's
    /// Icon for the tab button. Row order in the literal sets both display order and search-result
    /// order.
    /// </summary>
    private static EmojiCategory Category(string key, string glyph, string title, string lines)
    {
        // Parse the compact literal into rows: glyph|name|keywords.
        var items = new List<EmojiItem>();
        // Dropping empty entries ignores blank lines. The last row of each literal has no trailing
        // newline and is still read. TrimEntries removes only whitespace around a row, so glyphs
        // that carry a variation selector keep it.
        foreach (var line in lines.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The split has no limit, so extra pipes produce extra parts that are ignored. A row
            // without any pipe would make parts[1] throw IndexOutOfRangeException. That happens
            // inside Build, so it would surface on the first catalogue access.
            var parts = line.Split('|');
            // A row ending in a bare pipe, such as "Zunge|", produces an empty third part, so its
            // Keywords are empty. The length check also covers a row written as glyph|name with no
            // trailing pipe.
            items.Add(new EmojiItem(parts[0], parts[1], parts.Length > 2 ? parts[2] : string.Empty));
        }
        // Items stay in parse order and are exposed only through the IReadOnlyList type of the
        // record property.
        return new EmojiCategory(key, glyph, title, items);
    }
}

/*
 * Decides whether a candidate record from another catalog (title, artist, optional album and
 * duration) is the same recording as a Track, and builds search text for finding such candidates.
 * Titles and artists are reduced to comparison keys: Normalize folds script, diacritics,
 * punctuation and case, ParseTitle splits a title into a bare key and a set of version tags, and
 * ArtistGroup turns a credit into a set of alias-resolved artist keys. IdentityRejection uses
 * these keys to return a rejection reason or null. Score, CollapseRecordingDuplicates,
 * AlbumMatches and SearchQuery all reuse the same keys, so a change to normalization affects every
 * one of them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BrineRia.Core;

/// Cross-catalog title/artist matching helpers.
public static class TrackMatcher
{
    /// <summary>
    /// Keys are in the form Normalize produces (lowercase letters and digits only), because
    /// ArtistKey looks them up after normalizing. Values are canonical names; ArtistKey normalizes
    /// them again, while SearchQuery puts them into the query as written.
    /// </summary>
    static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal) {
        ["jjlin"] = "林俊杰", ["jaychou"] = "周杰伦", ["easonchan"] = "陈奕迅", ["gem"] = "邓紫棋",
        ["gem邓紫棋"] = "邓紫棋",
        ["mayday"] = "五月天", ["jokexue"] = "薛之谦", ["ericchou"] = "周兴哲",
        ["ronghaoli"] = "李荣浩", ["lironghao"] = "李荣浩",
        ["leehomwang"] = "王力宏", ["wangleehom"] = "王力宏", ["davidtao"] = "陶喆",
        ["khalilfong"] = "方大同", ["jolintsai"] = "蔡依林", ["hebetien"] = "田馥甄",
        ["stefaniesun"] = "孙燕姿", ["fishleong"] = "梁静茹", ["amei"] = "张惠妹",
        ["jackycheung"] = "张学友", ["lesliecheung"] = "张国荣", ["fayewong"] = "王菲",
        ["sodagreen"] = "苏打绿", ["silencewang"] = "汪苏泷", ["charliezhou"] = "周深",
        ["zhoushen"] = "周深", ["maobuyi"] = "毛不易", ["huachenyu"] = "华晨宇",
        ["karenmok"] = "莫文蔚", ["tanyachua"] = "蔡健雅", ["lalahsu"] = "徐佳莹",
        ["crowlu"] = "卢广仲", ["weibird"] = "韦礼安", ["yogalin"] = "林宥嘉", ["jamhsiao"] = "萧敬腾",
        ["zhangyuan"] = "张远", ["zhangzining"] = "张紫宁",
        ["evangeline"] = "王艳薇",
        ["아일릿"] = "illit", ["리센느"] = "rescene", ["에이티즈"] = "ateez",
        ["태연"] = "taeyeon", ["girlsgeneration"] = "少女时代", ["snsd"] = "少女时代",
        ["소녀시대"] = "少女时代", ["방탄소년단"] = "bts", ["블랙핑크"] = "blackpink",
        ["뉴진스"] = "newjeans", ["에스파"] = "aespa", ["아이브"] = "ive",
        ["르세라핌"] = "lesserafim", ["세븐틴"] = "seventeen", ["트와이스"] = "twice",
        ["아이유"] = "iu", ["지드래곤"] = "gdragon",
        ["kenshiyonezu"] = "米津玄师", ["officialhigedandism"] = "Official髭男dism", ["米津玄師"] = "米津玄师",
        ["hikaruutada"] = "宇多田ヒカル", ["utadahikaru"] = "宇多田ヒカル", ["officialhigedandism"] = "official髭男dism",
        ["fujiikaze"] = "藤井風", ["yorushika"] = "ヨルシカ", ["aimyon"] = "あいみょん",
        ["sakanaction"] = "サカナクション", ["sukimaswitch"] = "スキマスイッチ",
        ["mrsgreenapple"] = "mrsgreenapple", ["kinggnu"] = "kinggnu", ["vaundy"] = "vaundy", ["ado"] = "ado", ["lisa"] = "lisa",
    };

    /// <summary>
    /// Matches a trailing language label in half- or full-width brackets, such as "(Cantonese)" or
    /// "（國語）". ParseTitle skips translation stripping when this matches, and IdentityRejection
    /// removes the label on its second parsing pass.
    /// </summary>
    static readonly Regex LanguageSuffix = new(
        @"\s*[（(]\s*(?:廣東話|粵語|粤语|國語|国语|Cantonese|Mandarin)\s*[)）]\s*$", RegexOptions.IgnoreCase);

    /// Renders on Windows through the Win32 Simplified Chinese transform rather
    /// than a hard-coded subset of characters.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LCMapStringEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern int LCMapStringEx(string locale, uint flags, string source, int sourceLength,
        StringBuilder destination, int destinationLength, nint version, nint reserved, nint sortHandle);

    /// <summary>
    /// Output keeps the input's length and order; only the script of the characters changes.
    /// </summary>
    public static string Simplified(string text)
    {
        // Off Windows only these three fixed substitutions are applied; every other character
        // passes through unchanged.
        if (!OperatingSystem.IsWindows())
            return text.Replace("周杰倫", "周杰伦", StringComparison.Ordinal)
                .Replace("陳奕迅", "陈奕迅", StringComparison.Ordinal)
                .Replace("薛之謙", "薛之谦", StringComparison.Ordinal);
        // The source length of -1 marks a null-terminated string, so the buffer is sized for the
        // mapped text plus a terminator.
        var output = new StringBuilder(text.Length * 3 + 1);
        // A non-positive result is treated as failure, and the input is returned unchanged instead
        // of an empty or partial buffer.
        if (LCMapStringEx("zh-CN", 0x02000000, text, -1, output, output.Capacity, 0, 0, 0) <= 0) return text;
        return output.ToString();
    }

    /// <summary>
    /// Produces the key used by every comparison. For example, "Café-Song!" becomes "cafesong": é
    /// is split into e plus an accent mark, the mark is dropped, and the hyphen and "!" are
    /// filtered out.
    /// </summary>
    public static string Normalize(string text)
    {
        // The two-character words are rewritten first, because the single-character shielding
        // below would otherwise keep their traditional 乾.
        text = text.Replace("乾淨", "干净", StringComparison.Ordinal).Replace("乾净", "干净", StringComparison.Ordinal);
        // 乾, 幹, 髮 and 發 are swapped for Private Use Area placeholders so they pass through
        // Simplified untouched, then restored. This keeps each character distinct in the key.
        text = text.Replace('妳', '你')
            .Replace('乾', '\uE000')
            .Replace('幹', '\uE001')
            .Replace('髮', '\uE002')
            .Replace('發', '\uE003');
        text = Simplified(text).Replace('\uE000', '乾').Replace('\uE001', '幹')
            .Replace('\uE002', '髮').Replace('\uE003', '發');
        // Decomposition before filtering removes combining marks. Anything that is not a letter or
        // digit is then dropped, the rest is recomposed and lowercased.
        return new string(text.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .Where(char.IsLetterOrDigit)
                .ToArray())
            .Normalize(NormalizationForm.FormC)
            .ToLowerInvariant();
    }

    /// A soundtrack credit ("《苏州河》的自愈曲") is billing, not part of the title
    /// or its version.
    static string StripSoundtrackBilling(string title)
    {
        // Removes one bracketed billing group that holds a 《…》 name, optionally preceded by a
        // media word in simplified or traditional form. For example, "歌 (电视剧《X》插曲)" becomes "歌 ".
        var bracketed = Regex.Replace(title,
            @"[\(\[（【]\s*(?:(?:[电電][视視][剧劇]|[连連][续續][剧劇]|[网網][剧劇]|[电電]影|[动動][画畫]|[动動]漫|[游遊][戏戲]|[综綜][艺藝]))?[《][^》]+[》][^)\]）】]*[\)\]）】]",
            "");
        // Removes an unbracketed billing only at the end of the title, such as "歌 - 《X》的片尾曲". It
        // needs one of the listed role words after the 《…》 name.
        return Regex.Replace(bracketed,
            @"\s*(?:[-–—:：|·]\s*)?(?:(?:[电電][视視][剧劇]|[连連][续續][剧劇]|[网網][剧劇]|[电電]影|[动動][画畫]|[动動]漫|[游遊][戏戲]|[综綜][艺藝])\s*)?[《][^》]+[》]\s*(?:的\s*)?(?:心[动動]曲|片尾曲|主[题題]曲|插曲|片[头頭]曲|[开開][场場]曲|自[癒愈]曲|宣[傳传]曲|推[廣广]曲|情感曲|人物曲|影[視视]曲|推[廣广]主[題题]曲)\s*$",
            "").Trim();
    }

    public static string ArtistKey(string artist)
    {
        // Honorific titles and a trailing parenthetical name are not part of the
        // artist identity across catalogs.
        artist = Regex.Replace(artist, @"^\s*(?:dato['’](?:\s+sri)?|datuk(?:\s+seri)?|tan\s+sri)\s+",
            "", RegexOptions.IgnoreCase);
        // A trailing parenthetical is dropped only when its content has no nested brackets. For
        // example, "Name (Alt)" becomes "Name".
        artist = Regex.Replace(artist, @"\s+[（(][^()（）]+[)）]\s*$", "");
        // This one combined credit is reduced to its Latin part before normalizing, so both
        // spellings give one key.
        var key = Normalize(artist.Replace("JC 陈咏桐", "JC", StringComparison.OrdinalIgnoreCase));
        // Lyrics catalogs spell this artist as 初音ミク.
        if (key == Normalize("Hatsune Miku")) return Normalize("初音ミク");
        // Keys without an alias are returned as they are; alias values are normalized, so the
        // result is always in Normalize form.
        return Aliases.TryGetValue(key, out var alias) ? Normalize(alias) : key;
    }

    /// <summary>
    /// Captures the names after a feat/ft/featuring marker, or a "with" marker inside an opening
    /// bracket. Capture stops at a closing bracket. For example, "Song (feat. A &amp; B)" yields "A
    /// &amp; B", which ArtistGroup later splits.
    /// </summary>
    public static string[] Collaborators(string title) =>
        Regex.Matches(title, @"(?:[\(\[（]\s*(?:feat\.?|ft\.?|featuring|with)|\s+(?:feat\.?|ft\.?|featuring))\s+([^\)\]）]+)", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value.Trim()).Where(s => s.Length > 0).ToArray();

    public static HashSet<string> ArtistGroup(string value)
    {
        // Collaboration markers become commas before splitting. The lookbehind requires no letter
        // or digit before feat/ft, so "ft" inside a word such as "left" is kept. For example, "A
        // feat. B" becomes "A ,B".
        var withCollaborationSeparators = Regex.Replace(value,
            @"\s+[xX]\s+|(?<![\p{L}\p{N}])(?:featuring\s+|(?:feat|ft)(?:[.．]\s*|\s+))", ",",
            RegexOptions.IgnoreCase);
        // Each piece goes through ArtistKey, and empty keys are dropped. For example, "A x B & C"
        // gives {a, b, c}, and a blank credit gives an empty set.
        return Regex.Split(withCollaborationSeparators, @"[,，;&＆/×、]")
            .Select(ArtistKey).Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
    }

    public static (string Title, HashSet<string> Versions) ParseTitle(string title)
    {
        // The text is lowercased first, so the later patterns match regardless of case without an
        // IgnoreCase flag.
        var t = title.ToLowerInvariant();
        // Collaboration credits are removed before version detection, so a name inside them cannot
        // add a tag.
        t = Regex.Replace(t,
            @"[\(\[（][^\)\]）]*\b(?:feat\.?|ft\.?|featuring|with)\s+[^\)\]）]*[\)\]）]|\s+\b(?:feat\.?|ft\.?|featuring)\s+.*$", "");
        t = StripSoundtrackBilling(t);
        // "remastered" is folded into "remaster", so both spellings give equal version sets.
        var versions = Regex.Matches(t, @"\b(live|remix|acoustic|instrumental|remaster(?:ed)?|cover|rerecorded)\b")
            .Select(m => m.Value.Replace("remastered", "remaster")).ToHashSet(StringComparer.Ordinal);
        // 翻唱 is recorded as "cover", so it matches the English tag; the other Chinese tags are
        // kept in Chinese.
        foreach (var word in new[] { "现场", "翻唱", "伴奏", "混音", "重录" })
            if (t.Contains(word, StringComparison.Ordinal)) versions.Add(word == "翻唱" ? "cover" : word);
        if (t.Contains("現場", StringComparison.Ordinal)) versions.Add("现场");
        // Each year next to a remaster tag becomes its own tag. For example, "Song (Remastered
        // 2011)" gives {remaster, remaster:2011}.
        if (versions.Contains("remaster"))
            foreach (Match m in Regex.Matches(t, @"\b(?:19|20)\d{2}\b")) versions.Add($"remaster:{m.Value}");
        // Bracketed or " - …" segments holding a version word are cut from the key, but the tags
        // detected above stay. "cover" is not in this list, so its text stays in the title.
        t = Regex.Replace(t, @"[\(\[][^\)\]]*\b(?:remaster(?:ed)?|live|remix|acoustic|instrumental)\b[^\)\]]*[\)\]]|\s+-\s+.*\b(?:remaster(?:ed)?|live|remix|acoustic|instrumental)\b.*$", "");
        t = Regex.Replace(t, @"\s+remaster(?:ed)?(?:\s+(?:19|20)\d{2})?\s*$", "");
        // A trailing Chinese translation after a non-CJK title, e.g.
        // "title（中文译名）", is dropped.
        var translated = Regex.Match(t, @"\s*[\(（][^\(\)（）]*[\u4e00-\u9fff][^\(\)（）]*[\)）]\s*$");
        // The translation is cut only when there is no language label and no version tag, and the
        // remaining prefix is non-empty and has only characters below U+3400. For example,
        // "hello（你好）" becomes "hello".
        if (!LanguageSuffix.IsMatch(t) && versions.Count == 0 && translated.Success
            && t[..translated.Index].Trim().Length > 0
            && t[..translated.Index].All(c => c < 0x3400)) t = t[..translated.Index];
        return (Normalize(t), versions);
    }

    /// <summary>
    /// Equal sets always pass. Otherwise both durations must be known and within 3 seconds, one
    /// side must have no tags, and every tag must be a remaster tag. For example, {} against
    /// {remaster, remaster:2011} passes at delta 1 but fails at delta null or 4.
    /// </summary>
    static bool VersionsCompatible(HashSet<string> first, HashSet<string> second, double? delta)
    {
        if (first.SetEquals(second)) return true;
        return delta is <= 3 && (first.Count == 0 || second.Count == 0) &&
            first.Concat(second).All(v => v == "remaster" || v.StartsWith("remaster:", StringComparison.Ordinal));
    }

    static HashSet<string> ContextualArtistGroup(string artist, string title, HashSet<string> expected)
    {
        // "Artist X from 《Film》" denotes provenance, not a collaborating artist.
        var group = ArtistGroup(artist + "," + string.Join(',', Collaborators(title)));
        // The full group is kept unless the other side credits at least two artists and this group
        // is not already inside theirs.
        if (expected.Count < 2 || group.IsSubsetOf(expected)) return group;
        // For example, "A x B from Film" against expected {a, b} first gives {a, bfromfilm}. The "
        // from Film" tail is a candidate for removal.
        var fromMatch = Regex.Match(artist, @"\s+from\s+[^,&;/×、()]+$", RegexOptions.IgnoreCase);
        if (!fromMatch.Success) return group;
        var stripped = artist[..fromMatch.Index];
        // The tail is removed only when the remaining credit still names several artists through
        // feat/ft/featuring/x.
        if (!Regex.IsMatch(stripped, @"\s+(?:feat\.?|ft\.?|featuring|x)\s+", RegexOptions.IgnoreCase)) return group;
        var strippedGroup = ArtistGroup(stripped + "," + string.Join(',', Collaborators(title)));
        // The stripped group replaces the full one only if it still has two or more artists, all
        // of them expected.
        return strippedGroup.Count >= 2 && strippedGroup.IsSubsetOf(expected) ? strippedGroup : group;
    }

    static bool InvertedArtistMatches(string artist, HashSet<string> target)
    {
        // One catalog may list "Second, First" where another writes "First Second"
        // for the same credit.
        var pieces = artist.Split(',', StringSplitOptions.TrimEntries);
        // Applies only to a single expected artist and a credit of exactly two comma-separated
        // pieces without spaces. For example, "B,A" is checked as the key of "A B".
        return target.Count == 1 && pieces.Length == 2 && pieces.All(p => p.Length > 0 && !p.Any(char.IsWhiteSpace)) &&
            target.Contains(ArtistKey($"{pieces[1]} {pieces[0]}"));
    }

    /// The shared candidate-confidence policy for catalog-to-catalog metadata matches.
    /// Exact normalized title AND exact version sets are mandatory; artist-group identity
    /// resolves transliterations, stylization and authority aliases. Wrong collaborator sets
    /// and duration drift are rejected by the caller rather than ranked into dominance.
    public static string? IdentityRejection(Track track, string title, string artist, string? album,
        double? duration = null)
    {
        // Delta stays null when no duration is given, and every duration-dependent allowance below
        // then fails.
        double? delta = duration is null ? null : Math.Abs(track.Duration - duration.Value);
        var expectedParsed = ParseTitle(track.Title);
        var actualParsed = ParseTitle(title);
        // A second parse without language labels happens only when the titles differ, the
        // durations are within 3 seconds, and neither side is a cover.
        if (expectedParsed.Title != actualParsed.Title && delta is <= 3 &&
            !expectedParsed.Versions.Contains("cover") && !actualParsed.Versions.Contains("cover"))
        {
            expectedParsed = ParseTitle(LanguageSuffix.Replace(track.Title, ""));
            actualParsed = ParseTitle(LanguageSuffix.Replace(title, ""));
        }
        var (expected, expectedVersions) = expectedParsed;
        var (actual, actualVersions) = actualParsed;
        // An empty expected key is rejected even when the actual key is also empty.
        if (expected.Length == 0 || expected != actual) return "title_mismatch";
        if (!VersionsCompatible(expectedVersions, actualVersions, delta)) return "version_mismatch";
        var expectedArtists = ArtistGroup(track.Artist + "," + string.Join(',', Collaborators(track.Title)));
        var actualArtists = ArtistGroup(artist + "," + string.Join(',', Collaborators(title)));
        // Each side is contextualized against the other side's full group, including collaborators
        // named in the title.
        var expectedPrimaryArtists = ContextualArtistGroup(track.Artist, track.Title, actualArtists);
        var actualPrimaryArtists = ContextualArtistGroup(artist, title, expectedArtists);
        // ArtistGroup does not split on "and", so "A and B" is split here. It replaces the
        // candidate group only when every piece is an expected primary artist.
        var andArtists = Regex.Split(artist, @"\s+and\s+", RegexOptions.IgnoreCase).Select(ArtistKey).ToArray();
        if (andArtists.Length > 1 && andArtists.All(expectedPrimaryArtists.Contains)) actualPrimaryArtists = andArtists.ToHashSet(StringComparer.Ordinal);
        // A release may credit more artists than the requested track. When the
        // single requested artist is contained in that release group, reject
        // only disjoint or genuinely different artist identities.
        bool musicVideoPrimarySubset = (expectedPrimaryArtists.Count == 1 && actualPrimaryArtists.Count >= 2 &&
                expectedPrimaryArtists.IsSubsetOf(actualPrimaryArtists)) ||
            // Conversely a music video may credit several artists while the
            // candidate names only one of them.
            (track.IsMusicVideo && actualPrimaryArtists.Count == 1 &&
                expectedPrimaryArtists.Count >= 2 && actualPrimaryArtists.IsSubsetOf(expectedPrimaryArtists));
        // Rejects an empty expected group. Otherwise one of four equivalences must hold: equal
        // sets, the subset rule above, or an inverted credit in either direction.
        if (expectedPrimaryArtists.Count == 0 || (!expectedPrimaryArtists.SetEquals(actualPrimaryArtists) &&
            !musicVideoPrimarySubset && !InvertedArtistMatches(artist, expectedPrimaryArtists) &&
            !InvertedArtistMatches(track.Artist, actualPrimaryArtists))) return "artist_mismatch";
        // With albums on both sides, the title and album are parsed together, so a "Live" album
        // adds a tag. The tag sets must still be compatible.
        if (!string.IsNullOrWhiteSpace(track.Album) && album is not null &&
            !VersionsCompatible(ParseTitle(track.Title + " " + track.Album).Versions,
                                ParseTitle(title + " " + album).Versions, delta))
            return "album_version_mismatch";
        // Without an album on the track, a non-live request must not match a
        // concert album.
        if (string.IsNullOrWhiteSpace(track.Album) && !string.IsNullOrWhiteSpace(album) &&
            !expectedVersions.Contains("live") && !expectedVersions.Contains("现场"))
        {
            // Without an album on the track, a concert album is rejected by its title words. For
            // music videos, a live tag on the album is also enough.
            var albumVersions = ParseTitle(album).Versions;
            var simplified = Simplified(album);
            if ((track.IsMusicVideo && (albumVersions.Contains("live") || albumVersions.Contains("现场"))) ||
                simplified.Contains("演唱会", StringComparison.Ordinal) ||
                simplified.Contains("演唱會", StringComparison.Ordinal) ||
                Regex.IsMatch(album, @"\b(?:in concert|concert recording)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return "album_version_mismatch";
        }
        // Null means no rule rejected the candidate.
        return null;
    }

    public static int Score(Track track, string title, string artist, double duration)
    {
        // A match is invalid without a finite positive canonical/candidate duration.
        // There is deliberately no "duration unavailable" fallback.
        if (!double.IsFinite(duration) || duration <= 0 || !double.IsFinite(track.Duration) ||
            track.Duration <= 0 || Math.Abs(track.Duration - duration) > (track.IsMusicVideo ? 22 : 5) ||
            IdentityRejection(track, title, artist, null, duration) is not null) return 0;
        var artists = ArtistGroup(track.Artist + "," + string.Join(',', Collaborators(track.Title)));
        var got = ArtistGroup(artist + "," + string.Join(',', Collaborators(title)));
        var contextual = ContextualArtistGroup(track.Artist, track.Title, got);
        var contextualGot = ContextualArtistGroup(artist, title, artists);
        var delta = Math.Abs(track.Duration - duration);
        // The score is 55, plus 30 for equal artist groups or 27 for a subset match, plus 15, 11,
        // 7 or 3 by duration gap. For example, equal artists with a 1.5 s gap score 100, and a
        // music video matched by subset with a 10 s gap scores 85.
        return 55 + (contextual.SetEquals(contextualGot) || InvertedArtistMatches(artist, contextual) || InvertedArtistMatches(track.Artist, contextualGot) ? 30 : 27) + (delta <= 2 ? 15 : delta <= 5 ? 11 : delta <= 8 ? 7 : 3);
    }

    /// Lyrics catalogs may hold several records of the same recording. Keep only
    /// the best-ranked candidate of each.
    public static IReadOnlyList<LyricsCandidate> CollapseRecordingDuplicates(Track track,
            IEnumerable<LyricsCandidate> candidates)
    {
        // Each entry is a recording's key plus the smallest and largest candidate duration merged
        // into it.
        var recordings = new List<(string Title, HashSet<string> Versions, HashSet<string> Artists, double Min, double Max)>();
        var collapsed = new List<LyricsCandidate>();
        // The best candidates are visited first, so the first member seen of each recording is the
        // one kept. The output keeps this rank order.
        foreach (var candidate in candidates.OrderByDescending(c => c.MatcherScore)
                                           .ThenBy(c => Math.Abs(c.Duration - track.Duration)))
        {
            var (title, versions) = ParseTitle(candidate.Title);
            var artists = ContextualArtistGroup(candidate.Artist, candidate.Title,
                ArtistGroup(track.Artist));
            // An inverted credit of the track's own artist is treated as that artist's group, so
            // both spellings fall into one recording.
            if (InvertedArtistMatches(candidate.Artist, ArtistGroup(track.Artist))) artists = ArtistGroup(track.Artist);
            // A candidate joins a recording only if the range stays within 3 seconds with its
            // duration added. For example, a range of 200–202 takes 203 but not 204, so 204 starts
            // a new entry.
            int duplicate = recordings.FindIndex(c => c.Title == title && c.Versions.SetEquals(versions) &&
                c.Artists.SetEquals(artists) && Math.Max(c.Max, candidate.Duration) -
                    Math.Min(c.Min, candidate.Duration) <= 3);
            if (duplicate < 0)
            {
                collapsed.Add(candidate);
                recordings.Add((title, versions, artists, candidate.Duration, candidate.Duration));
                continue;
            }
            var current = recordings[duplicate];
            // A merged candidate is dropped, but it widens the range, so later candidates are
            // compared with the whole group.
            recordings[duplicate] = (current.Title, current.Versions, current.Artists,
                Math.Min(current.Min, candidate.Duration), Math.Max(current.Max, candidate.Duration));
        }
        return collapsed;
    }

    public static bool AlbumMatches(string album, Track track)
    {
        // The key drops a " - Single" or " - EP" suffix and simplifies the script. It writes the
        // months 十月 to 十二月 as digits, then keeps only the bare title from ParseTitle.
        static string Key(string s) => ParseTitle(Simplified(Regex.Replace(s, @"\s*[-–—]\s*(Single|EP)\s*$", "", RegexOptions.IgnoreCase))
            .Replace("十二月", "12月", StringComparison.Ordinal)
            .Replace("十一月", "11月", StringComparison.Ordinal)
            .Replace("十月", "10月", StringComparison.Ordinal)).Title;
        // A missing album on either side never counts as a match.
        if (string.IsNullOrWhiteSpace(album) || string.IsNullOrWhiteSpace(track.Album)) return false;
        if (Key(album) == Key(track.Album)) return true;
        // A bilingual album title matches its Chinese-only form when the CJK
        // part and the versions agree.
        string CjkPart(string s) => new(Key(s).Where(c => c is >= (char)0x3400 and <= (char)0x9fff).ToArray());
        var albumCjk = CjkPart(album);
        var trackCjk = CjkPart(track.Album);
        // Needs at least two equal CJK characters, ASCII letters on exactly one side, and equal
        // version sets. For example, "晴天 Sunny" matches "晴天".
        if (albumCjk.Length >= 2 && albumCjk == trackCjk &&
                Key(album).Any(char.IsAsciiLetter) != Key(track.Album).Any(char.IsAsciiLetter) &&
                ParseTitle(album).Versions.SetEquals(ParseTitle(track.Album).Versions))
            return true;
        // Catalogs often append the release type in brackets ("专辑（EP）").
        // Compare the release identity without that bracket.
        return Key(Regex.Replace(album, @"\s*[\(（][^\(\)（）]+[\)）]\s*$", "")) ==
            Key(Regex.Replace(track.Album, @"\s*[\(（][^\(\)（）]+[\)）]\s*$", ""));
    }

    public static string SearchQuery(Track t)
    {
        // Bracketed collaboration credits and soundtrack billing are removed so the query has the
        // bare title. Unbracketed "feat." text is kept.
        var title = StripSoundtrackBilling(Regex.Replace(t.Title, @"[\(\[（][^\)\]）]*(?:feat\.?|ft\.?|featuring|with)\s+[^\)\]）]*[\)\]）]", "", RegexOptions.IgnoreCase));
        // '&' separates artists only in credits that contain Chinese characters.
        var separator = Regex.IsMatch(t.Artist, @"[\u4e00-\u9fff]") ? @"[,;&/×、]" : @"[,;/×、]";
        // " x " is turned into a separator first. Each name is replaced by its alias if its
        // normalized form is listed, otherwise simplified, and duplicates are removed.
        var artists = Regex.Split(Regex.Replace(t.Artist, @"\s+[xX]\s+", ","), separator)
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .Select(a => a.Equals("JC", StringComparison.OrdinalIgnoreCase) ? "JC" : Aliases.GetValueOrDefault(Normalize(a), Simplified(a)))
            .Distinct(StringComparer.Ordinal).ToArray();
        // The title and artists are joined with spaces; Trim removes the leading space when the
        // title is empty.
        return $"{Simplified(title)} {string.Join(' ', artists)}".Trim();
    }
}

/*
 * Chooses at most one lyrics candidate for a track from candidates gathered across providers, and
 * records a reason code for each provider it drops. Select first trims trailing overflow and
 * applies the per-candidate content, timing and identity checks in Rejection and
 * RecordingRejection. It then filters out partial, user-contributed and unsupported resolver
 * candidates and ranks the rest by tier, where tier measures how strongly the candidate's identity
 * matches the track. Remaining disagreements are settled by comparing timelines. Each candidate is
 * reduced to anchors, which are vocal lines of at least four normalized characters, and the
 * start-time gaps between matched anchors are measured. The rejection dictionary is keyed by
 * provider name, so a later reason overwrites an earlier one.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BrineRia.Core;

public static class LyricsSelection
{
    /// <summary>
    /// VocalText drops a line as a credit when its normalized text starts with any of these,
    /// ignoring case. Because this is a prefix match, a one-character entry excludes every line
    /// that begins with that character.
    /// </summary>
    static readonly string[] Credits = { "作词", "作曲", "编曲", "制作", "词", "曲", "监制", "出品", "发行", "统筹", "企划", "文案", "宣传", "版权", "未经许可", "lyrics", "composer", "produced", "written" };
    /// <summary>
    /// Entries are stored in the collapsed form IsInstrumentalNotice produces: lowercase, letters
    /// and digits only. For example, "Instrumental Only!" collapses to "instrumentalonly" and
    /// matches.
    /// </summary>
    static readonly HashSet<string> InstrumentalNotices = new(StringComparer.Ordinal) { "纯音乐请欣赏", "純音樂請欣賞", "纯音乐无歌词", "純音樂無歌詞", "本歌曲为纯音乐请欣赏", "本歌曲為純音樂請欣賞", "instrumental", "instrumentalonly", "instrumentalnolyric", "instrumentalnolyrics" };
    /// <summary>
    /// SourceRank turns a provider's position in this array into a rank, which is used only as the
    /// final tie-breaker when ordering candidates.
    /// </summary>
    static readonly string[] SourcePriority = { "LRCLIB", "NetEase", "LRCMux", "QQ", "Kugou", "Soda" };

    public static bool IsInstrumentalNotice(string value)
    {
        // Enumerating runes keeps surrogate pairs whole, so characters outside the basic plane are
        // kept or dropped as a unit. The whole collapsed line must equal a notice; a notice inside
        // a longer lyric does not match.
        var collapsed = new StringBuilder(value.Length);
        foreach (var rune in value.ToLowerInvariant().EnumerateRunes())
            if (Rune.IsLetterOrDigit(rune)) collapsed.Append(rune.ToString());
        return InstrumentalNotices.Contains(collapsed.ToString());
    }

    /// <summary>
    /// Returns the normalized line, or null when the line is not sung text. Null covers empty
    /// lines, instrumental notices, credit prefixes, a line that is only title plus artist in
    /// either order, and role credits such as "mixing:" or "mastered by". The notice and role
    /// checks read the raw text, while the prefix and title checks read the normalized text.
    /// </summary>
    static string? VocalText(string raw, LyricsCandidate candidate)
    {
        var text = TrackMatcher.Normalize(raw);
        if (text.Length == 0 || IsInstrumentalNotice(raw) || Credits.Any(p => text.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            || text == TrackMatcher.Normalize(candidate.Title + candidate.Artist) || text == TrackMatcher.Normalize(candidate.Artist + candidate.Title)
            || Regex.IsMatch(raw, @"^\s*(?:(?:录音|混音|母带|人声|和声|弦乐|音乐录音|音乐工作|插画|吉他|古典吉他|贝斯|鼓|键盘|OP|SP|engineer(?:ing)?|mastering|mixing)\s*[:：]|(?:mixed|mastered|recorded|arranged|performed)\s+by\b)", RegexOptions.IgnoreCase))
            return null;
        return text;
    }

    /// <summary>
    /// Anchors keep document order and original start times. They are recomputed on every call, and
    /// every timeline comparison in this class is built on them.
    /// </summary>
    public static IReadOnlyList<(string Text, double Start)> Anchors(LyricsCandidate c) => c.Document.Normalized
        .Select(l => (Text: VocalText(l.Text, c), l.Start))
        .Where(l => l.Text is { Length: >= 4 })
        .Select(l => (l.Text!, l.Start)).ToArray();

    /// <summary>
    /// Handles candidates whose lyrics are identical but broken into lines differently. The check
    /// applies only when both sides have at least five anchors and their concatenated anchor text
    /// is equal. Times are then compared only at character offsets where both sides begin a line.
    /// For example, "abcd","efgh" begins lines at offsets 0 and 4, while "abcdefgh" begins only at
    /// 0, so only offset 0 is shared.
    /// </summary>
    static double[]? CompleteBodyBoundaryDeltas(LyricsCandidate a, LyricsCandidate b)
    {
        var left = Anchors(a);
        var right = Anchors(b);
        if (left.Count < 5 || right.Count < 5) return null;
        var leftText = string.Concat(left.Select(o => o.Text));
        var rightText = string.Concat(right.Select(p => p.Text));
        if (leftText.Length == 0 || leftText != rightText) return null;
        var leftByStart = CharOffsetTimes(left);
        var rightByStart = CharOffsetTimes(right);
        var shared = leftByStart.Keys.Intersect(rightByStart.Keys).Order().ToArray();
        // The shared offsets must number at least min(5, smaller anchor count) and must span at
        // least half the text. For example, a 400-character body needs its first and last shared
        // offsets at least 200 characters apart.
        if (shared.Length < Math.Min(5, Math.Min(left.Count, right.Count)) || shared[^1] - shared[0] < leftText.Length / 2) return null;
        return shared.Select(k => Math.Abs(leftByStart[k] - rightByStart[k])).Order().ToArray();
    }

    static double[] Deltas(LyricsCandidate a, LyricsCandidate b)
    {
        // When both texts match exactly, the offset-based deltas replace line-by-line matching
        // entirely.
        var completeDeltas = CompleteBodyBoundaryDeltas(a, b);
        if (completeDeltas is not null) return completeDeltas;

        var left = Anchors(a);
        var right = Anchors(b).ToList();
        var deltas = new List<double>();
        // Greedy pairing in left order. Each left anchor takes the remaining right anchor with the
        // same text and the nearest start time.
        foreach (var line in left)
        {
            var matches = right
                .Select((value, index) => new { value.Text, value.Start, Index = index })
                .Where(x => x.Text == line.Text).ToArray();
            if (matches.Length == 0 && line.Text.Length >= 5)
            {
                var fragments = right
                    .Select((value, index) => new { value.Text, value.Start, Index = index })
                    .Where(x => x.Text.Length >= 5 && (x.Text.StartsWith(line.Text, StringComparison.Ordinal) || line.Text.StartsWith(x.Text, StringComparison.Ordinal))).ToArray();
                // Only a uniquely nested phrase piece is a corroborator. Chorus
                // fragments are ambiguous and must not chain different occurrences.
                if (fragments.Length == 1) matches = fragments;
            }
            // Left anchors with no counterpart add no delta. The delta count therefore measures
            // overlap, and callers compare that count against a required minimum.
            if (matches.Length == 0) continue;
            var match = matches.MinBy(x => Math.Abs(x.Start - line.Start))!;
            deltas.Add(Math.Abs(line.Start - match.Start));
            // The index was computed against the current right list, so it is valid here. Removing
            // the matched anchor stops repeated chorus lines on the left from all pairing with the
            // same right line.
            right.RemoveAt(match.Index);
        }
        // Sorted ascending so callers can read the median at Length / 2.
        return deltas.Order().ToArray();
    }
    static int RequiredAnchors(LyricsCandidate a, LyricsCandidate b)
    {
        var available = Math.Min(Anchors(a).Count, Anchors(b).Count);
        // For example, anchor counts 40 and 30 give max(5, ceil(10.5)) = 11 required matched
        // anchors. Below about 15 anchors, the floor of 5 applies.
        return Math.Max(5, (int)Math.Ceiling(available * 0.35));
    }
    public static bool TimelinesAgree(LyricsCandidate a, LyricsCandidate b, bool allowPrimaryBody = false)
    {
        // Example: sorted deltas [0.1, 0.2, 0.3, 0.5, 2.5] have median 0.3. Only one of five
        // exceeds 2 s (1*5 <= 5), so the pair agrees.
        var deltas = Deltas(a, b);
        // On the identical-text path there are always at least five shared offsets, so the
        // requirement is five.
        var required = CompleteBodyBoundaryDeltas(a, b) is not null ? Math.Min(5, deltas.Length) : RequiredAnchors(a, b);
        // Too little overlap to judge. The pair agrees only if the caller allows the primary-body
        // fallback and that stricter metadata-and-text walk succeeds.
        if (required <= 0 || deltas.Length < required) return allowPrimaryBody && PrimaryBodyAgrees(a, b);
        return deltas[deltas.Length / 2] <= 1.0 && deltas.Count(d => d > 2.0) * 5 <= deltas.Length;
    }
    /// <summary>
    /// A "content_ambiguity" result does not count as a conflict here.
    /// </summary>
    public static bool TimelinesConflict(LyricsCandidate a, LyricsCandidate b) => Disagreement(a, b) == "timeline_conflict";
    /// <summary>
    /// Returns null when no disagreement is found. Agreement and disagreement use different
    /// thresholds: a median between 1 and 3 seconds is neither. A pair can therefore fail
    /// TimelinesAgree and still return null here.
    /// </summary>
    static string? Disagreement(LyricsCandidate a, LyricsCandidate b)
    {
        var deltas = Deltas(a, b);
        var left = Anchors(a);
        var right = Anchors(b);
        var required = CompleteBodyBoundaryDeltas(a, b) is not null ? Math.Min(5, deltas.Length) : RequiredAnchors(a, b);
        if (required <= 0 || deltas.Length < required) return "content_ambiguity";
        if (deltas[deltas.Length / 2] > 3.0 || deltas.Count(d => d > 3.0) * 2 > deltas.Length) return "timeline_conflict";
        // Catches one side running far longer. For example, 20 versus 40 anchors (ratio 0.5) with
        // last anchors 30 s apart is a conflict even when the matched lines line up.
        if (left.Count > 0 && right.Count > 0 && Math.Abs(left[^1].Start - right[^1].Start) > 20.0
            && Math.Min(left.Count, right.Count) / (double)Math.Max(left.Count, right.Count) < 0.65) return "timeline_conflict";
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first reason found wins; null means the candidate
    /// passes. RepairTrailingOverflow relies on "timeline_out_of_recording" being returned only
    /// when every earlier check passes.
    /// </summary>
    public static string? Rejection(LyricsCandidate c, Track t)
    {
        if (c.Evidence == LyricsEvidence.Instrumental) return "instrumental_recording";
        var lines = c.Document.Normalized;
        if (lines.Count == 0 || !lines.Any(l => !string.IsNullOrWhiteSpace(l.Text))) return "empty";
        var firstLyric = lines.FirstOrDefault(l => VocalText(l.Text, c) is not null);
        // No sung line exists. The reason separates a document that states the track is
        // instrumental from one that holds only credits or empty text.
        if (firstLyric is null) return lines.Any(l => IsInstrumentalNotice(l.Text)) ? "instrumental_notice" : "no_vocal_text";
        // A line in the first 8 s shaped like "Artist - Title" counts as a conflicting credit when
        // its title matches the candidate's title but its artists share nobody with the
        // candidate's.
        if (firstLyric.Start <= 8 && HasConflictingCredit(firstLyric.Text, c)) return "lyric_credit_artist_mismatch";

        var duration = c.Duration;
        // Rejects transcripts with lyrics only at the two ends of the song. Example for 200 s:
        // lines at 5, 10, 15, 20 and 190 s. The pair (20, 190) has a start at or before 20, an end
        // at or after 176, and a gap of 170 ≥ 144, so the candidate is rejected.
        if (duration >= 120 && lines.Count >= 5
            && firstLyric.Start <= duration * 0.1 && lines[^1].Start >= duration * 0.88
            && lines.Zip(lines.Skip(1)).Any(pair => pair.First.Start <= duration * 0.1
                && pair.Second.Start >= duration * 0.88 && pair.Second.Start - pair.First.Start >= duration * 0.72))
            return "edge_only_transcript";

        // Applies to a music-video track at least 8 s longer than the source whose last line
        // starts more than 10 s past the source's end. The candidate is rejected only if at least
        // two vocal lines start beyond source+5 and the last one lies beyond source+10.
        if (t.IsMusicVideo && t.Duration - duration >= 8 && lines[^1].Start > duration + 10)
        {
            var overflow = lines.Where(l => l.Start > duration + 5 && VocalText(l.Text, c) is not null).ToArray();
            if (overflow.Length >= 2 && overflow[^1].Start > duration + 10) return "timeline_exceeds_source_duration";
        }

        if (!double.IsFinite(t.Duration) || t.Duration <= 0) return "track_duration_unknown";
        // Starts may run up to 4 s past the track (15 s for videos) and ends up to 8 s past it (20
        // s for videos). Starts below -1 fail, and so does any end that is non-finite or earlier
        // than its start.
        var startCeiling = t.Duration + (t.IsMusicVideo ? 15 : 4);
        var endCeiling = t.Duration + (t.IsMusicVideo ? 20 : 8);
        if (lines.Any(l => !double.IsFinite(l.Start) || l.Start < -1 || l.Start > startCeiling || (l.End is double end && (!double.IsFinite(end) || end < l.Start || end > endCeiling))))
            return "timeline_out_of_recording";
        return RecordingRejection(c, t);
    }

    /// <summary>
    /// Identity and duration checks without any lyric content. The track-duration test repeats here
    /// because ConfirmsInstrumental calls this method directly.
    /// </summary>
    static string? RecordingRejection(LyricsCandidate c, Track t)
    {
        if (!double.IsFinite(t.Duration) || t.Duration <= 0) return "track_duration_unknown";
        var identity = TrackMatcher.IdentityRejection(t, c.Title, c.Artist, c.Album, c.Duration);
        if (identity is not null) return identity;
        // IDs are compared only when both come from the same platform, and one platform value is
        // exempt. A track URI prefix is stripped from both IDs before comparing, so the bare and
        // prefixed forms of one ID are equal.
        if (c.Provider != "LRCMux" && c.Platform == t.Platform && t.Platform != "netease" && t.NativeId is not null && c.Id is not null
            && c.Id.Replace("spotify:track:", "", StringComparison.Ordinal) != t.NativeId.Replace("spotify:track:", "", StringComparison.Ordinal)) return "exact_id_mismatch";
        if (c.Provider != "LRCMux" && t.Isrc is not null && c.Isrc is not null && TrackMatcher.Normalize(t.Isrc) != TrackMatcher.Normalize(c.Isrc)) return "isrc_mismatch";
        if (!double.IsFinite(c.Duration) || c.Duration <= 0) return "source_duration_unknown";
        // For example, a 200 s track allows sources from 195 to 205 s; a music video allows 178 to
        // 222 s.
        var allowedDiff = t.IsMusicVideo ? 22.0 : 5.0;
        // Explicit live recordings can run past the studio source.
        if (t.IsMusicVideo && (IsExplicitLive(t.Title) || IsExplicitLive(c.Title)))
        {
            var overhang = t.Duration - c.Duration;
            // For a live video the 22 s allowance holds only if the video is 8 to 22 s longer than
            // the source. Otherwise the allowance drops to 5 s. For example, track 250 with source
            // 235 gives an overhang of 15, so 22 s is allowed; track 240 with source 250 gives
            // -10, so 5 s applies and the candidate is rejected.
            allowedDiff = overhang >= 8 && overhang <= 22 ? 22 : 5;
        }
        if (Math.Abs(t.Duration - c.Duration) > allowedDiff) return "duration_risk";
        return null;
    }

    /// <summary>
    /// The marker must stand at the start or after a space, bracket or dash, and must be followed
    /// by the end or a closing bracket or dash. It may carry "version", "mix" or "edit" and a "with
    /// backing vocals" tail. "Song (Instrumental)" matches; "Instrumental Love" does not, because a
    /// word follows the marker.
    /// </summary>
    public static bool IsExplicitInstrumental(string title)
        => Regex.IsMatch(title, @"(?:^|[\s(\[（【–—-])(?:karaoke|off[\s-]+vocal|backing\s+track|instrumental)(?:\s+(?:version|mix|edit))?(?:\s+with\s+(?:(?:background|backing)\s+vocals?|bgv))?(?=\s*(?:$|[)\]）】–—-]))|(?:伴奏(?:版)?(?:\s*[带帶含](?:有)?和[声聲])?|[纯純]音[乐樂](?:版)?)(?=\s*(?:$|[)\]）】–—-]))", RegexOptions.IgnoreCase);

    /// <summary>
    /// "Song (Live)", "Song - Live" and "Live at the Arena" match. "Live Forever" does not, because
    /// "live" is neither preceded by a bracket or spaced dash nor followed by at/in/from.
    /// </summary>
    static bool IsExplicitLive(string title)
        => Regex.IsMatch(title, @"(?:[（(\[【]\s*|\s[-–—]\s*)live\b|\blive\s+(?:at|in|from)\b|(?:现场|現場)(?:版|[)\]）】]|$)", RegexOptions.IgnoreCase);

    static bool HasConflictingCredit(string text, LyricsCandidate candidate)
    {
        // Only a line that splits on " - " into exactly two parts is considered. The first part is
        // read as artists and the second as the title.
        var parts = text.Split(" - ", StringSplitOptions.None);
        if (parts.Length != 2 || TrackMatcher.ParseTitle(parts[1]).Title != TrackMatcher.ParseTitle(candidate.Title).Title) return false;
        var lyricArtists = TrackMatcher.ArtistGroup(parts[0]);
        var candidateArtists = TrackMatcher.ArtistGroup(candidate.Artist);
        // Both artist groups must be non-empty. An empty group on either side never counts as a
        // conflict.
        return lyricArtists.Count > 0 && candidateArtists.Count > 0 && !lyricArtists.Overlaps(candidateArtists);
    }

    static bool HasOnlyOpeningLyrics(LyricsCandidate candidate)
    {
        var duration = candidate.Duration;
        // For example, a 300 s source gives min(141, 150) = 141 s. A 400 s source is capped at 150
        // s.
        var usefulRange = Math.Min(duration * 0.47, 150);
        // Applies only to sources of 240 s or more whose last document line starts before the
        // useful range.
        if (!(duration >= 240 && candidate.Document.Normalized.LastOrDefault() is { } last && last.Start < usefulRange)) return false;
        var anchors = Anchors(candidate);
        // Requires at least 8 anchors, the first within the opening 8% of the source and the last
        // before the useful range. For example, 300 s with anchors from 10 to 130 s counts as
        // opening-only.
        return anchors.Count >= 8 && anchors[0].Start <= duration * 0.08 && anchors[^1].Start < usefulRange;
    }

    /// <summary>
    /// Two candidates count as independent only if both are external evidence from different
    /// providers on different, non-blank platforms, and neither comes from the resolver provider.
    /// </summary>
    static bool Independent(LyricsCandidate a, LyricsCandidate b)
        => a.Evidence == LyricsEvidence.External && b.Evidence == LyricsEvidence.External && a.Provider != b.Provider
        && a.Provider != "LRCMux" && b.Provider != "LRCMux"
        && !string.IsNullOrWhiteSpace(a.Platform) && !string.IsNullOrWhiteSpace(b.Platform) && a.Platform != b.Platform;

    static bool SameRecordingMetadata(LyricsCandidate a, LyricsCandidate b)
    {
        var left = TrackMatcher.ParseTitle(a.Title);
        var right = TrackMatcher.ParseTitle(b.Title);
        var leftArtists = TrackMatcher.ArtistGroup(a.Artist + "," + string.Join(',', TrackMatcher.Collaborators(a.Title)));
        var rightArtists = TrackMatcher.ArtistGroup(b.Artist + "," + string.Join(',', TrackMatcher.Collaborators(b.Title)));
        // Titles are compared after parsing, version tags must match as sets, and artists include
        // collaborators found in each title.
        return left.Title.Length > 0 && left.Title == right.Title && left.Versions.SetEquals(right.Versions)
            && leftArtists.Count > 0 && leftArtists.SetEquals(rightArtists);
    }

    /// <summary>
    /// Fallback used when too few anchors matched. It walks both vocal-line lists in time order
    /// like a merge, pairing lines whose starts are within 1.25 s and whose text variants coincide.
    /// This lets a candidate that splits or joins lines still agree with its peer.
    /// </summary>
    static bool PrimaryBodyAgrees(LyricsCandidate a, LyricsCandidate b)
    {
        if (!Independent(a, b) || !double.IsFinite(a.Duration) || !double.IsFinite(b.Duration)
            || Math.Abs(a.Duration - b.Duration) > 3 || !SameRecordingMetadata(a, b)) return false;
        var left = VocalLinesWithParts(a);
        var right = VocalLinesWithParts(b);
        var minimum = Math.Min(left.Length, right.Length);
        if (minimum < 5) return false;

        var leftIndex = 0;
        var rightIndex = 0;
        var matches = 0;
        var rightMatches = 0;
        var matchedText = new HashSet<string>(StringComparer.Ordinal);
        var matchedAnchors = new List<double>();
        while (leftIndex < left.Length && rightIndex < right.Length)
        {
            var anchor = left[leftIndex].Start;
            var peerAnchor = right[rightIndex].Start;
            if (Math.Abs(anchor - peerAnchor) <= 1.25)
            {
                var peerVariants = LineTextVariants(right, rightIndex).ToArray();
                var match = LineTextVariants(left, leftIndex)
                    .Where(item => item.Text.Length >= 4 && peerVariants.Any(peer => peer.Text == item.Text))
                    .OrderByDescending(item => item.Text.Length).FirstOrDefault();
                if (match.Text is not null)
                {
                    // This search always finds a result, because the match was filtered to texts
                    // present in peerVariants.
                    var peer = peerVariants.First(item => item.Text == match.Text);
                    matchedText.Add(match.Text);
                    matchedAnchors.Add(Math.Min(anchor, peerAnchor));
                    leftIndex += match.Consumed;
                    rightIndex += peer.Consumed;
                    matches += match.Consumed;
                    rightMatches += peer.Consumed;
                    continue;
                }
            }
            // Advancing the earlier side keeps the walk moving forward in time; on equal starts
            // the left side moves.
            if (anchor <= peerAnchor) leftIndex++;
            else rightIndex++;
        }

        // Needs at least 5 distinct matched texts and at least 70% of the shorter list matched on
        // both sides. For example, a minimum of 20 requires 14 consumed lines per side. The
        // matched span must cover 40% of the shorter duration.
        return matchedText.Count >= 5 && Math.Min(matches, rightMatches) * 10 >= minimum * 7
            && matchedAnchors[^1] - matchedAnchors[0] >= Math.Min(a.Duration, b.Duration) * 0.4;
    }

    /// <summary>
    /// Instrumental evidence counts only from one platform value and only if the candidate passes
    /// RecordingRejection. It also needs tier 1 or 2, or a perfect matcher score, duration within 1
    /// s, and an album match or a track with no album.
    /// </summary>
    static bool ConfirmsInstrumental(LyricsCandidate c, Track t) => c.Platform == "netease" && c.Evidence == LyricsEvidence.Instrumental && RecordingRejection(c, t) is null
        && (Tier(c, t) <= 2 || (c.MatcherScore == 100 && Math.Abs(c.Duration - t.Duration) <= 1 && (TrackMatcher.AlbumMatches(c.Album, t) || string.IsNullOrWhiteSpace(t.Album))));

    // Remove only lyrics that exceed this recording; internal timeline holes are
    // retained.
    public static LyricsCandidate RepairTrailingOverflow(LyricsCandidate c, Track t)
    {
        // Acts only on non-resolver candidates with an ID whose sole failure is the timeline
        // ceiling. Every other candidate is returned unchanged.
        if (c.Provider == "LRCMux" || string.IsNullOrEmpty(c.Id) || Rejection(c, t) != "timeline_out_of_recording") return c;
        var lines = c.Document.Normalized;
        var ceiling = t.Duration + (t.IsMusicVideo ? 15 : 4);
        var valid = lines.Count(l => l.Start >= -1 && l.Start <= ceiling);
        // Needs at least 8 lines with at least 90% of starts in range; for example, 20 lines
        // require 18 valid. A document with more than 10% out of range is left to be rejected.
        if (lines.Count < 8 || valid * 10 < lines.Count * 9) return c;
        // Lines starting after the ceiling are dropped. An end time that is invalid or past the
        // end ceiling is cleared together with word timings, and the line itself is kept.
        var trimmed = lines.Where(l => l.Start <= ceiling).Select(l => l.End is { } end && (!double.IsFinite(end) || end < l.Start || end > t.Duration + (t.IsMusicVideo ? 20 : 8)) ? l with { End = null, Words = null } : l).ToArray();
        // The backward-start data is carried over from the raw document, or computed from the
        // untrimmed line starts when it is absent.
        return trimmed.Length == 0 ? c : c with { Document = new LyricDocument(trimmed, 0, c.Document.RawBackwardStarts ?? LyricDocument.BackwardStarts(c.Document.Lines.Select(line => line.Start))) };
    }

    /// <summary>
    /// Lower numbers mean stronger identity. 1 is the same native ID on the same platform; on one
    /// platform it also needs LiveIdentityVerified. 2 is a matching ISRC. 3 is an album match, or a
    /// track without an album paired with a same-platform candidate that has an ID. The resolver
    /// provider is always 4.
    /// </summary>
    static int Tier(LyricsCandidate c, Track t)
    {
        if (c.Provider == "LRCMux") return 4;
        if (c.Platform == t.Platform && !string.IsNullOrEmpty(c.Id) && c.Id == t.NativeId && (t.Platform != "netease" || c.LiveIdentityVerified)) return 1;
        if (!string.IsNullOrEmpty(c.Isrc) && !string.IsNullOrEmpty(t.Isrc) && TrackMatcher.Normalize(c.Isrc) == TrackMatcher.Normalize(t.Isrc)) return 2;
        if (TrackMatcher.AlbumMatches(c.Album, t)) return 3;
        if (string.IsNullOrWhiteSpace(t.Album) && c.Platform == t.Platform && !string.IsNullOrEmpty(c.Id)) return 3;
        return 4;
    }

    static bool StrongMetadata(LyricsCandidate c, Track t)
    {
        if (c.Provider == "LRCMux" || string.IsNullOrEmpty(c.Id) || !TrackMatcher.AlbumMatches(c.Album, t)) return false;
        var anchors = Anchors(c);
        // Lyrics must reach at least 60% of the track and span at least half of it. For example,
        // on a 200 s track the last anchor must be at or after 120 s and at least 100 s after the
        // first.
        return anchors.Count >= 5 && anchors[^1].Start >= t.Duration * 0.6 && anchors[^1].Start - anchors[0].Start >= t.Duration * 0.5;
    }

    /// <summary>
    /// Greedy search rather than an exhaustive one. For each seed, pool candidates from other
    /// providers are added in order if every member already added has a different platform and
    /// agrees with them. The largest group wins, and ties keep the earlier seed, so the result
    /// depends on pool order.
    /// </summary>
    static List<(LyricsCandidate Candidate, int Tier)> WidestSharedClique(
        IEnumerable<(LyricsCandidate Candidate, int Tier)> candidates, bool allowPrimaryBody)
    {
        var pool = candidates.ToList();
        var best = new List<(LyricsCandidate Candidate, int Tier)>();
        foreach (var seed in pool)
        {
            var clique = new List<(LyricsCandidate Candidate, int Tier)> { seed };
            foreach (var other in pool.Where(o => o.Candidate.Provider != seed.Candidate.Provider))
                if (clique.All(member => member.Candidate.Platform != other.Candidate.Platform
                    && ((TimelinesAgree(member.Candidate, other.Candidate)
                        && Disagreement(member.Candidate, other.Candidate) is null)
                        || (allowPrimaryBody && TimelinesAgree(member.Candidate, other.Candidate, true)))))
                    clique.Add(other);
            if (clique.Count > best.Count) best = clique;
        }
        return best;
    }

    /// <summary>
    /// Maps the character offset where each line begins in the concatenated text to that line's
    /// start. TryAdd keeps the first start for an offset, which only repeats after an empty text.
    /// </summary>
    internal static Dictionary<int, double> CharOffsetTimes(IReadOnlyList<(string Text, double Start)> lines)
    {
        var result = new Dictionary<int, double>();
        var offset = 0;
        foreach (var line in lines) { result.TryAdd(offset, line.Start); offset += line.Text.Length; }
        return result;
    }

    internal static (double Start, string Text, string[] Parts)[] VocalLinesWithParts(LyricsCandidate candidate)
    {
        var result = new List<(double, string, string[])>();
        foreach (var line in candidate.Document.Normalized)
        {
            var vocal = VocalText(line.Text, candidate);
            if (vocal is null) continue;
            // Splits the raw line on slash or pipe separators surrounded by spaces (fullwidth
            // forms included) and on line breaks. For example, "first line / second line" yields
            // two parts, each filtered through VocalText.
            var rawParts = Regex.Split(line.Text, @"\s+[|/／｜]+\s+|[\r\n]+");
            // Parts are kept only when the split produced more than one piece. Otherwise the array
            // is empty and only the whole line is used.
            var vocalParts = rawParts.Length > 1 ? rawParts.Select(part => VocalText(part, candidate)).OfType<string>().ToArray() : Array.Empty<string>();
            result.Add((line.Start, vocal, vocalParts));
        }
        return result.ToArray();
    }

    internal static IEnumerable<(string Text, int Consumed)> LineTextVariants((double Start, string Text, string[] Parts)[] lines, int i)
    {
        // Every variant carries how many lines it consumes: 1 for the whole line or one of its
        // parts.
        yield return (lines[i].Text, 1);
        foreach (var part in lines[i].Parts) yield return (part, 1);

        // Joining with the next line, which must start within 8 s, consumes 2. This lets one
        // source's split line match a peer that keeps it whole.
        if (i + 1 < lines.Length && lines[i + 1].Start - lines[i].Start <= 8)
            yield return (lines[i].Text + lines[i + 1].Text, 2);
    }

    /// <summary>
    /// Estimates the audio duration behind a music video from agreeing audio sources. It runs only
    /// for a video on the checked platform with no native ID, ISRC, instrumental candidate or
    /// version marker. Normal mode collects pairs within 3 s of each other that agree.
    /// preferShorter mode looks for a same-recording pair shorter than the video by 10 to 20 s.
    /// </summary>
    static double? VideoAudioConsensus(IReadOnlyList<LyricsCandidate> valid, IReadOnlyList<LyricsCandidate> original, Track track, bool preferShorter = false)
    {
        if (!track.IsMusicVideo || track.Platform != "youtube" || !string.IsNullOrEmpty(track.NativeId) || !string.IsNullOrEmpty(track.Isrc)
            || original.Any(c => c.Evidence == LyricsEvidence.Instrumental) || TrackMatcher.ParseTitle(track.Title + " " + track.Album).Versions.Count != 0) return null;
        var audio = valid.Where(candidate =>
        {
            var overhang = track.Duration - candidate.Duration;
            return candidate.Evidence == LyricsEvidence.External && !string.IsNullOrWhiteSpace(candidate.Platform) && !string.IsNullOrWhiteSpace(candidate.Id)
                && ((Math.Abs(overhang) <= 5) || (overhang >= 8 && overhang <= 22))
                && TrackMatcher.ParseTitle(candidate.Title + " " + candidate.Album).Versions.Count == 0
                && Anchors(candidate) is { Count: >= 8 } anchors && anchors[^1].Start <= candidate.Duration + 4
                && anchors[^1].Start - anchors[0].Start >= candidate.Duration * 0.45;
        }).ToArray();
        var completedDurations = new List<double>();
        var shortenedDurations = new List<double>();
        for (var i = 0; i < audio.Length; i++)
        for (var j = i + 1; j < audio.Length; j++)
        {
            var a = audio[i];
            var b = audio[j];
            if (a.Provider == b.Provider || a.Platform == b.Platform) continue;
            if (a.Provider == "LRCMux" && b.Provider == "LRCMux") continue;
            if (preferShorter && SameRecordingMetadata(a, b))
            {
                var shorter = a.Duration <= b.Duration ? a : b;
                var longer = shorter == a ? b : a;
                var shortSeconds = shorter.Duration;
                var longSeconds = longer.Duration;
                var overhang = track.Duration - shortSeconds;
                // The shorter source must be 10 to 20 s shorter than the video. For example, a 260
                // s video accepts shorter sources from 240 to 250 s.
                if (overhang is >= 10 and <= 20)
                {
                    if (longSeconds - shortSeconds <= 3)
                    {
                        var longerOverhang = track.Duration - longSeconds;
                        if (longerOverhang is >= 10 and <= 20 && TimelinesAgree(shorter, longer) && Disagreement(shorter, longer) is null)
                        {
                            shortenedDurations.Add(shortSeconds);
                            shortenedDurations.Add(longSeconds);
                            continue;
                        }
                    }
                    // A longer source that matches the video (within 5 s) and is at least 8 s
                    // longer than the shorter one can still support the shorter duration. This
                    // requires independent sources and proof that the shorter lyrics are complete.
                    if (longSeconds - shortSeconds >= 8 && Math.Abs(track.Duration - longSeconds) <= 5
                        && Independent(shorter, longer) && ProvesShorterVocalBody(shorter, longer, shortSeconds))
                        shortenedDurations.Add(shortSeconds);
                }
                continue;
            }
            if (preferShorter || Math.Abs(a.Duration - b.Duration) > 3 || !TimelinesAgree(a, b)) continue;
            completedDurations.Add(a.Duration);
            completedDurations.Add(b.Duration);
        }
        var durations = preferShorter ? shortenedDurations : completedDurations;
        if (durations.Count == 0) return null;
        var min = durations.Min();
        var max = durations.Max();
        // All collected durations must fall within 3 s, and the midpoint is returned. For example,
        // 200, 202 and 201 give 201; 200 and 205 give null.
        return max - min <= 3 ? (min + max) / 2 : null;
    }

    /// <summary>
    /// Shows that the extra length of the longer source holds no later vocals. Both last anchors
    /// must fall within 4 s of each other, reach at least 55% of the short duration, and not pass
    /// it by more than 4 s.
    /// </summary>
    static bool ProvesShorterVocalBody(LyricsCandidate shorter, LyricsCandidate longer, double shortDuration)
    {
        var left = Anchors(shorter);
        var right = Anchors(longer);
        if (left.Count == 0 || right.Count == 0 || Math.Abs(left[^1].Start - right[^1].Start) > 4
            || Math.Min(left[^1].Start, right[^1].Start) < shortDuration * 0.55 || Math.Max(left[^1].Start, right[^1].Start) > shortDuration + 4) return false;
        var deltas = Deltas(shorter, longer);
        // Needs at least 10 matched deltas covering 70% of the smaller anchor count, a median of
        // at most 1 s, and no more than a fifth above 2 s.
        return deltas.Length >= 10 && deltas.Length * 10 >= Math.Min(left.Count, right.Count) * 7
            && deltas[deltas.Length / 2] <= 1.0 && deltas.Count(delta => delta > 2.0) * 5 <= deltas.Length;
    }

    /// <summary>
    /// The public entry enables the shortened-duration pass. The recursive call disables it, so
    /// recursion goes at most one level deep.
    /// </summary>
    public static SelectionDecision Select(IEnumerable<LyricsCandidate> candidates, Track track) => Select(candidates, track, true);

    static SelectionDecision Select(IEnumerable<LyricsCandidate> candidates, Track track, bool favorBrowserAudio)
    {
        var original = candidates.ToArray();
        // A title marked instrumental ends selection before any content check, and every provider
        // gets the same reason.
        if (IsExplicitInstrumental(track.Title)) return new SelectionDecision(null, "instrumental_recording", original.Select(c => c.Provider).Distinct().ToDictionary(p => p, _ => "instrumental_recording"));
        // Repair happens first, so every later check, including tiering and instrumental
        // confirmation, sees the trimmed documents.
        var normalized = original.Select(c => RepairTrailingOverflow(c, track)).ToArray();
        var rejected = new Dictionary<string, string>();
        // Best tier among candidates confirming an instrumental recording, or int.MaxValue when
        // none does.
        var instrumentalTier = normalized.Where(c => ConfirmsInstrumental(c, track)).Select(c => Tier(c, track)).DefaultIfEmpty(int.MaxValue).Min();
        var ranked = new List<LyricsCandidate>();
        foreach (var candidate in normalized)
        {
            var reason = Rejection(candidate, track);
            if (reason is null) ranked.Add(candidate); else rejected[candidate.Provider] = reason;
        }
        // For a live video with a resolver edition 8 to 22 s shorter than the video, tier 3 and 4
        // candidates are dropped when they match the video length within 5 s but are more than 8 s
        // from the edition. For example, with a 260 s video and a 245 s edition, a 258 s candidate
        // is rejected.
        if (IsExplicitLive(track.Title) && track.IsMusicVideo)
            if (normalized.Where(c => c.Provider == "LRCMux" && c.Duration > 0 && track.Duration - c.Duration is >= 8 and <= 22)
                    .Select(c => (double?)c.Duration).FirstOrDefault() is { } editionDuration)
                ranked.RemoveAll(c =>
                {
                    if (Tier(c, track) <= 2 || c.Provider == "LRCMux"
                        || c.Duration <= 0 || Math.Abs(track.Duration - c.Duration) > 5 || Math.Abs(c.Duration - editionDuration) <= 8) return false;
                    rejected[c.Provider] = "live_edition_duration_outlier";
                    return true;
                });

        // Snapshot taken before removal, so candidates rejected in this pass can still corroborate
        // each other.
        var incompleteEvidencePool = ranked.ToArray();
        ranked.RemoveAll(c =>
        {
            // Opening-only lyrics survive if the candidate is tier 1 or 2, matches the album, or
            // agrees with an independent peer in the snapshot.
            if (Tier(c, track) <= 2 || TrackMatcher.AlbumMatches(c.Album, track) || !HasOnlyOpeningLyrics(c)
                || incompleteEvidencePool.Any(peer => Independent(c, peer) && TimelinesAgree(c, peer)))
                return false;
            rejected[c.Provider] = "unverified_partial_lyrics";
            return true;
        });
        var directEvidence = ranked.Where(c => c.Provider != "LRCMux" && c.Evidence == LyricsEvidence.External && !string.IsNullOrWhiteSpace(c.Platform)).ToArray();
        ranked.RemoveAll(c =>
        {
            // A user contribution survives only if a direct external candidate from another
            // provider and platform agrees with it and shows no disagreement.
            if (c.Evidence != LyricsEvidence.UserContribution || directEvidence.Any(o => o.Provider != c.Provider && o.Platform != c.Platform && TimelinesAgree(c, o) && Disagreement(c, o) is null)) return false;
            rejected[c.Provider] = "unverified_user_contribution";
            return true;
        });

        // Instrumental evidence wins unless some remaining candidate has a strictly better tier.
        // The reason is then written for every normalized provider, replacing earlier reasons.
        if (instrumentalTier != int.MaxValue && !ranked.Any(candidate => Tier(candidate, track) < instrumentalTier))
        {
            foreach (var c in normalized) rejected[c.Provider] = "instrumental_recording";
            return new SelectionDecision(null, "instrumental_recording", rejected);
        }
        if (favorBrowserAudio && VideoAudioConsensus(ranked, normalized, track, true) is { } preferredDuration)
        {
            // The narrowed set is tried only when the preferred duration removes at least one
            // candidate. Its result is adopted only if it produces a winner, and otherwise the
            // full set continues below.
            var narrowed = ranked.Where(candidate => Math.Abs(candidate.Duration - preferredDuration) <= 5).ToArray();
            if (narrowed.Length < ranked.Count)
            {
                var shortened = Select(narrowed, track, false);
                if (shortened.Winner is not null)
                {
                    foreach (var rejectedCandidate in ranked.Except(narrowed)) rejected[rejectedCandidate.Provider] = "video_duration_outlier";
                    // Reasons from the inner selection overwrite the outer ones for the same
                    // provider.
                    foreach (var (provider, reason) in shortened.Rejected) rejected[provider] = reason;
                    return shortened with { Rejected = rejected };
                }
            }
        }
        // A normal-mode consensus duration drops every candidate more than 5 s away from it.
        if (VideoAudioConsensus(ranked, normalized, track) is { } audioDuration)
            ranked.RemoveAll(candidate =>
            {
                if (Math.Abs(candidate.Duration - audioDuration) <= 5) return false;
                rejected[candidate.Provider] = "video_duration_outlier"; return true;
            });
        var direct = ranked.Where(c => c.Provider != "LRCMux").ToArray();
        var trackHasNoAlbum = string.IsNullOrWhiteSpace(track.Album);
        // Lets a resolver candidate stand alone, but only when no non-resolver candidate remains.
        // It needs an ID (when the track has no album) or an album match, at least 10 anchors, a
        // last anchor at half the track or later, and a span of 45%.
        bool resolverHasCorroboration(LyricsCandidate c)
        {
            var anchors = Anchors(c);
            if (direct.Length == 0
                && (trackHasNoAlbum ? !string.IsNullOrWhiteSpace(c.Id) : TrackMatcher.AlbumMatches(c.Album, track))
                && anchors.Count >= 10 && anchors[^1].Start >= track.Duration * 0.5
                && anchors[^1].Start - anchors[0].Start >= track.Duration * 0.45) return true;
            return false;
        }
        var metadataReady = ranked.Where(c =>
        {
            if (c.Provider != "LRCMux") return true;
            // A resolver candidate needs an agreeing direct candidate or the local check above;
            // otherwise it is rejected here.
            if (direct.Any(o => TimelinesAgree(c, o)) || resolverHasCorroboration(c)) return true;
            rejected[c.Provider] = "resolver_metadata_unverified"; return false;
        }).ToList();
        // Tier 3 non-resolver candidates act as the reference that a tier 4 candidate must not
        // conflict with.
        var unverified = metadataReady.Where(c => Tier(c, track) == 3 && c.Provider != "LRCMux").ToArray();
        var scored = new List<(LyricsCandidate Candidate, int Tier)>();
        foreach (var c in metadataReady)
        {
            var tier = Tier(c, track);
            // Tiers 1 to 3 pass unchanged. A tier 4 candidate below is promoted to 3 only if it
            // does not conflict with the references and has some form of support.
            if (tier < 4) { scored.Add((c, tier)); continue; }
            var noContradiction = !unverified.Any(b => Disagreement(c, b) == "timeline_conflict");
            var anchors = Anchors(c);
            var timelineConflict = metadataReady.Any(o => o.Provider != c.Provider && o.Provider != "LRCMux" && Disagreement(c, o) == "timeline_conflict");
            var corroborated = metadataReady.Any(o => o.Provider != c.Provider && o.Platform != c.Platform && TimelinesAgree(c, o)
                && (c.Provider != "LRCMux" || o.Provider != "LRCMux"));
            // Accepted without a peer only when the track has no album, there are no tier 3
            // references, the matcher score is at least 85, and no non-resolver peer shows a
            // timeline conflict.
            var completeBody = trackHasNoAlbum && (track.IsMusicVideo || track.Platform != "unknown")
                && unverified.Length == 0 && c.Provider != "LRCMux" && c.MatcherScore >= 85 && anchors.Count >= 5 && !timelineConflict;
            // The stricter alternative: matcher score of at least 96, a full vocal span and no
            // timeline conflict. This one does not depend on the track's album.
            var completeEdition = unverified.Length == 0 && c.Provider != "LRCMux" && c.MatcherScore >= 96
                && HasFullVocalSpan(c, track) && !timelineConflict;
            if (noContradiction && (corroborated || completeBody || completeEdition || (c.Provider == "LRCMux" && resolverHasCorroboration(c)))) scored.Add((c, 3));
            else rejected[c.Provider] = timelineConflict ? "timeline_conflict" : "identity_ambiguous";
        }
        if (scored.Count == 0) return new SelectionDecision(null, "no_verified_candidate", rejected);
        var bestTier = scored.Min(x => x.Tier);
        // When tier 1 or 2 candidates exist, only the best tier is kept. Any timeline conflict
        // among them fails the whole selection rather than choosing a side.
        if (bestTier < 3)
        {
            var trusted = scored.Where(x => x.Tier == bestTier).ToList();
            if (trusted.Any(a => trusted.Any(b => a.Candidate.Provider != b.Candidate.Provider && TimelinesConflict(a.Candidate, b.Candidate))))
            {
                foreach (var item in scored) rejected[item.Candidate.Provider] = "trusted_timeline_conflict";
                return new SelectionDecision(null, "timeline_conflict", rejected);
            }
            scored = trusted;
        }
        else if (scored.Count > 1)
        {
            // All kept entries are tier 3 at this point, possibly promoted. Every pair is checked,
            // and a direct timeline conflict is tracked separately from mere ambiguity.
            var hasConflict = false;
            var hasDirectConflict = false;
            for (var i = 0; i < scored.Count; i++)
                for (var j = i + 1; j < scored.Count; j++)
                {
                    var disagreement = Disagreement(scored[i].Candidate, scored[j].Candidate);
                    if (disagreement is null) continue;
                    hasConflict = true;
                    hasDirectConflict |= disagreement == "timeline_conflict";
                }
            if (hasConflict)
            {
                // Tier is recomputed here, so promoted tier 4 entries are excluded. If the genuine
                // tier 3 set is free of conflicts and one member has strong metadata, the promoted
                // entries are dropped.
                var tierThree = scored.Where(x => Tier(x.Candidate, track) == 3 && x.Candidate.Provider != "LRCMux").ToList();
                var tierThreeConflict = tierThree.Any(a => tierThree.Any(b => a.Candidate.Provider != b.Candidate.Provider && TimelinesConflict(a.Candidate, b.Candidate)));
                if (tierThree.Count > 0 && !tierThreeConflict && tierThree.Any(x => StrongMetadata(x.Candidate, track)))
                {
                    foreach (var item in scored.Where(x => Tier(x.Candidate, track) == 4)) rejected[item.Candidate.Provider] = "lower_confidence_content_conflict";
                    scored = tierThree;
                }
                else
                {
                    var cliquePool = scored.Where(x => x.Candidate.Provider != "LRCMux").ToList();
                    var winners = WidestSharedClique(cliquePool, false);
                    // The primary-body fallback is tried only when no pair is in direct timeline
                    // conflict.
                    if (winners.Count < 2 && !hasDirectConflict) winners = WidestSharedClique(cliquePool, true);
                    if (winners.Count >= 2)
                    {
                        var kept = winners.Select(x => x.Candidate.Provider).ToHashSet(StringComparer.Ordinal);
                        foreach (var item in scored.Where(x => !kept.Contains(x.Candidate.Provider))) rejected[item.Candidate.Provider] = "uncorroborated_content_outlier";
                        scored = winners;
                    }
                    else if (!hasDirectConflict)
                    {
                        // Ranks by original tier, then matcher score, then anchor count. At least
                        // two entries exist here, so byConfidence[1] is valid.
                        var byConfidence = scored.OrderBy(x => Tier(x.Candidate, track)).ThenByDescending(x => x.Candidate.MatcherScore)
                            .ThenByDescending(x => Anchors(x.Candidate).Count).ToList();
                        var first = byConfidence[0];
                        var second = byConfidence[1];
                        // The leader wins if it covers the full vocal span or leads by at least 4
                        // matcher points, for example 97 against 93; otherwise selection fails as
                        // ambiguous.
                        if (HasFullVocalSpan(first.Candidate, track) || first.Candidate.MatcherScore - second.Candidate.MatcherScore >= 4)
                        {
                            foreach (var item in byConfidence.Skip(1)) rejected[item.Candidate.Provider] = "lower_confidence_content_conflict";
                            scored = [first];
                        }
                        else
                        {
                            foreach (var item in scored) rejected[item.Candidate.Provider] = "unresolved_content_ambiguity";
                            return new SelectionDecision(null, "content_ambiguity", rejected);
                        }
                    }
                    else
                    {
                        foreach (var item in scored) rejected[item.Candidate.Provider] = "timeline_conflict";
                        return new SelectionDecision(null, "timeline_conflict", rejected);
                    }
                }
            }
        }

        // Final order: tier first, then the track's own platform, then artist-set equality for
        // tier 3 or 4 candidates on videos from the checked platform. After that come more
        // word-timed entries, then matcher score, then provider priority.
        var ordered = scored.OrderBy(x => x.Tier)
            .ThenByDescending(x => x.Candidate.Platform == track.Platform)
            .ThenByDescending(x => track.IsMusicVideo && track.Platform == "youtube"
                && x.Tier >= 3 && TrackMatcher.ArtistGroup(x.Candidate.Artist + "," + string.Join(',', TrackMatcher.Collaborators(x.Candidate.Title)))
                    .SetEquals(TrackMatcher.ArtistGroup(track.Artist + "," + string.Join(',', TrackMatcher.Collaborators(track.Title)))))
            .ThenByDescending(x => x.Candidate.Document.Lines.Sum(l => l.Words?.Count ?? 0)).ThenByDescending(x => x.Candidate.MatcherScore)
            .ThenBy(x => SourceRank(x.Candidate.Provider)).ToArray();
        var top = ordered[0];
        var winner = top.Candidate;
        // A winner with timing anomalies is swapped for the first later candidate of the same tier
        // that has no anomaly and the same recording timeline. A default tuple has a null
        // Candidate, so the pattern fails when none is found.
        if (winner.Document.HasTimingAnomaly && ordered.Skip(1).FirstOrDefault(peer => peer.Tier == top.Tier && !peer.Candidate.Document.HasTimingAnomaly && SameRecordingTimeline(top.Candidate, peer.Candidate)).Candidate is { } replacement)
        {
            rejected[winner.Provider] = "timeline_order_or_overlap";
            winner = replacement;
        }
        return new SelectionDecision(winner, "selected", rejected);
    }

    /// <summary>
    /// Unlike SameRecordingMetadata, an empty parsed title is allowed here. Positive durations
    /// within 3 s and agreeing timelines are required as well.
    /// </summary>
    static bool SameRecordingTimeline(LyricsCandidate a, LyricsCandidate b)
    {
        var left = TrackMatcher.ParseTitle(a.Title);
        var right = TrackMatcher.ParseTitle(b.Title);
        var leftArtists = TrackMatcher.ArtistGroup(a.Artist + "," + string.Join(',', TrackMatcher.Collaborators(a.Title)));
        return left.Title == right.Title && left.Versions.SetEquals(right.Versions)
            && leftArtists.Count > 0 && leftArtists.SetEquals(TrackMatcher.ArtistGroup(b.Artist + "," + string.Join(',', TrackMatcher.Collaborators(b.Title))))
            && a.Duration > 0 && b.Duration > 0 && Math.Abs(a.Duration - b.Duration) <= 3 && TimelinesAgree(a, b) && Disagreement(a, b) is null;
    }

    static bool HasFullVocalSpan(LyricsCandidate c, Track t)
    {
        var anchors = Anchors(c);
        // For example, on a 200 s track, at least 12 anchors are needed, the last at or after 110
        // s and at least 90 s after the first.
        return anchors.Count >= 12 && anchors[^1].Start >= t.Duration * 0.55 && anchors[^1].Start - anchors[0].Start >= t.Duration * 0.45;
    }
    static int SourceRank(string provider)
    {
        var rank = Array.IndexOf(SourcePriority, provider);
        // Providers missing from the priority list rank 100, after every listed one.
        return rank < 0 ? 100 : rank;
    }
}

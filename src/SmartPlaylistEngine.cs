/*
 * Builds filtered, sorted and limited track queries from a smart playlist definition, and parses
 * that definition from a loosely typed dictionary plus a JSON rules string. Apply sends each rule
 * through ApplyRule, which picks a text, number, day-window or boolean filter by field name. Each
 * filter joins its condition to the field selector through On, so the whole predicate stays one
 * expression tree for EF Core. ParseDef fills defaults for missing keys and hands the rules string
 * to ParseRules. Unrecognised fields or operators leave the query unchanged instead of failing.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NexusM.Models;

namespace NexusM.Services;

/// <summary>
/// Transforme un SmartPlaylistDef (liste de règles) en requête EF Core sur Track.
/// </summary>
public static class SmartPlaylistEngine
{
    public static IQueryable<Track> Apply(IQueryable<Track> query, SmartPlaylistDef def)
    {
        // With no rules every track passes, so only sorting and the limit apply.
        if (def.Rules.Count == 0)
        {
            query = ApplySort(query, def.SortField, def.SortDirection);
            if (def.Limit > 0) query = query.Take(def.Limit);
            return query;
        }

        // Any value other than "any", including the "all" default set by ParseDef, combines the
        // rules with AND.
        if (def.MatchMode == "any")
        {
            // OR: on combine les résultats avec UNION
            var sets = def.Rules.Select(r => ApplyRule(query, r).Select(t => t.Id).ToHashSet()).ToList();
            // Each rule's query runs on its own and its matching Ids are loaded into memory. The
            // union starts from a copy of the first set, so rules matching {1,2} and {2,5} give
            // {1,2,5}, which then filters the query through Contains. A rule with an unknown field
            // matches every track, which makes the union the whole library.
            var unionIds = sets.Skip(1).Aggregate(new HashSet<int>(sets[0]), (acc, set) => { acc.UnionWith(set); return acc; });
            query = query.Where(t => unionIds.Contains(t.Id));
        }
        else
        {
            // Each rule narrows the previous query, which gives AND semantics.
            foreach (var rule in def.Rules)
                query = ApplyRule(query, rule);
        }

        // Sorting happens before Take, so the limit keeps the first rows of the chosen order. A
        // limit of zero or below means no limit.
        query = ApplySort(query, def.SortField, def.SortDirection);
        if (def.Limit > 0) query = query.Take(def.Limit);
        return query;
    }

    /// <summary>
    /// Field names match exactly and case-sensitively, and unknown fields return the query
    /// untouched. A null Year compares as 0. For the boolean fields, any operator other than
    /// "is_true" selects the false case.
    /// </summary>
    private static IQueryable<Track> ApplyRule(IQueryable<Track> q, SmartRule r) => r.Field switch
    {
        "genre"       => ApplyText(q, r, t => t.Genre!),
        "artist"      => ApplyText(q, r, t => t.Artist!),
        "album"       => ApplyText(q, r, t => t.Album!),
        "codec"       => ApplyText(q, r, t => t.Codec!),
        "year"        => ApplyNumber(q, r, t => t.Year ?? 0),
        "bpm"         => ApplyNumber(q, r, t => t.Bpm),
        "bitrate"     => ApplyNumber(q, r, t => t.Bitrate),
        "duration"    => ApplyNumber(q, r, t => t.Duration),
        "rating"      => ApplyNumber(q, r, t => t.Rating),
        "play_count"  => ApplyNumber(q, r, t => t.PlayCount),
        "date_added"  => ApplyDays(q, r, t => t.DateAdded),
        "last_played" => ApplyDays(q, r, t => t.LastPlayed),
        "is_favourite"=> r.Operator == "is_true" ? q.Where(t => t.IsFavourite) : q.Where(t => !t.IsFavourite),
        "has_artwork" => r.Operator == "is_true" ? q.Where(t => t.HasAlbumArt) : q.Where(t => !t.HasAlbumArt),
        _             => q,
    };

    private static IQueryable<Track> ApplyText(IQueryable<Track> q, SmartRule r, Expression<Func<Track, string>> selector)
    {
        // Both sides are lower-cased, a comparison that EF Core translates to SQL.
        var val = (r.Value ?? "").ToLowerInvariant();
        // The value is lower-cased once, above. A null or empty Value gives "", which every string
        // contains and starts with.
        return r.Operator switch
        {
            "contains"     => q.Where(On(selector, s => s.ToLower().Contains(val))),
            "not_contains" => q.Where(On(selector, s => !s.ToLower().Contains(val))),
            "is"           => q.Where(On(selector, s => s.ToLower() == val)),
            "is_not"       => q.Where(On(selector, s => s.ToLower() != val)),
            "starts_with"  => q.Where(On(selector, s => s.ToLower().StartsWith(val))),
            _              => q,
        };
    }

    private static IQueryable<Track> ApplyNumber(IQueryable<Track> q, SmartRule r, Expression<Func<Track, double>> selector)
    {
        // A Value that does not parse as a double under current-culture rules disables the rule.
        // An unparsable Value2 leaves v2 at 0, so "between" with Value "100" and no Value2
        // requires x >= 100 and x <= 0.
        if (!double.TryParse(r.Value, out var v)) return q;
        double.TryParse(r.Value2, out var v2);
        return r.Operator switch
        {
            "eq"      => q.Where(On(selector, x => x == v)),
            "neq"     => q.Where(On(selector, x => x != v)),
            "gt"      => q.Where(On(selector, x => x > v)),
            "gte"     => q.Where(On(selector, x => x >= v)),
            "lt"      => q.Where(On(selector, x => x < v)),
            "lte"     => q.Where(On(selector, x => x <= v)),
            "between" => q.Where(On(selector, x => x >= v && x <= v2)),
            _         => q,
        };
    }

    private static IQueryable<Track> ApplyDays(IQueryable<Track> q, SmartRule r, Expression<Func<Track, DateTime?>> selector)
    {
        // "never" is checked before parsing because it needs no Value. It matches tracks whose
        // date is null.
        if (r.Operator == "never") return q.Where(On(selector, d => d == null));
        if (!int.TryParse(r.Value, out var days)) return q;
        // The threshold is fixed when the query is built. With days = 7 it is now minus seven
        // days: "within_days" keeps dates at or after it and "more_than_days" keeps earlier ones.
        // Both exclude null dates.
        var threshold = DateTime.UtcNow.AddDays(-days);
        return r.Operator switch
        {
            "within_days"   => q.Where(On(selector, d => d != null && d.Value >= threshold)),
            "more_than_days"=> q.Where(On(selector, d => d != null && d.Value < threshold)),
            _               => q,
        };
    }

    /// <summary>
    /// The condition applied to the selected field, as one expression the provider translates
    /// (EF Core inlines the invoked lambda).
    /// </summary>
    private static Expression<Func<Track, bool>> On<T>(Expression<Func<Track, T>> selector, Expression<Func<T, bool>> condition) =>
        Expression.Lambda<Func<Track, bool>>(Expression.Invoke(condition, selector.Body), selector.Parameters);

    private static IQueryable<Track> ApplySort(IQueryable<Track> q, string field, string direction)
    {
        // Any direction other than "desc" sorts ascending. "random" ignores direction, and unknown
        // fields fall back to Title.
        bool asc = direction != "desc";
        return field switch
        {
            "artist"       => asc ? q.OrderBy(t => t.Artist)       : q.OrderByDescending(t => t.Artist),
            "album"        => asc ? q.OrderBy(t => t.Album)        : q.OrderByDescending(t => t.Album),
            "year"         => asc ? q.OrderBy(t => t.Year)         : q.OrderByDescending(t => t.Year),
            "bpm"          => asc ? q.OrderBy(t => t.Bpm)          : q.OrderByDescending(t => t.Bpm),
            "rating"       => asc ? q.OrderBy(t => t.Rating)       : q.OrderByDescending(t => t.Rating),
            "play_count"   => asc ? q.OrderBy(t => t.PlayCount)    : q.OrderByDescending(t => t.PlayCount),
            "date_added"   => asc ? q.OrderBy(t => t.DateAdded)    : q.OrderByDescending(t => t.DateAdded),
            "last_played"  => asc ? q.OrderBy(t => t.LastPlayed)   : q.OrderByDescending(t => t.LastPlayed),
            "duration"     => asc ? q.OrderBy(t => t.Duration)     : q.OrderByDescending(t => t.Duration),
            "random"       => q.OrderBy(_ => EF.Functions.Random()),
            _              => asc ? q.OrderBy(t => t.Title)        : q.OrderByDescending(t => t.Title),
        };
    }

    /// <summary>
    /// Construit un SmartPlaylistDef depuis l'objet PlaylistDto retourné par le frontend.
    /// </summary>
    public static SmartPlaylistDef ParseDef(Dictionary<string, object> raw)
    {
        // Missing keys fall back to defaults: id and limit 0, name "", matchMode "all", rules
        // "[]", and sorting by title ascending. For the string fields, a key present with a null
        // value gets the same default.
        int id = raw.TryGetValue("id", out var id0) ? Convert.ToInt32(id0) : 0;
        string name = raw.TryGetValue("name", out var n) ? n?.ToString() ?? "" : "";
        string? desc = raw.TryGetValue("description", out var d) ? d?.ToString() : null;
        string match = raw.TryGetValue("matchMode", out var m) ? m?.ToString() ?? "all" : "all";
        string rulesJson = raw.TryGetValue("rulesJson", out var r) ? r?.ToString() ?? "[]" : "[]";
        string sortField = raw.TryGetValue("sortField", out var sf) ? sf?.ToString() ?? "title" : "title";
        string sortDir = raw.TryGetValue("sortDirection", out var sd) ? sd?.ToString() ?? "asc" : "asc";
        int limit = raw.TryGetValue("limit", out var lim) ? Convert.ToInt32(lim) : 0;

        // Rules arrive as a JSON string rather than a nested object, so they are parsed
        // separately.
        var rules = ParseRules(rulesJson);
        return new SmartPlaylistDef(id, name, desc, match, rules, sortField, sortDir, limit);
    }

    public static List<SmartRule> ParseRules(string rulesJson)
    {
        var result = new List<SmartRule>();
        try
        {
            // A parse error, a non-array root or a non-string property value stops parsing. The
            // empty catch then returns the rules collected up to that point.
            using var doc = JsonDocument.Parse(rulesJson);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string field = el.TryGetProperty("field", out var f) ? f.GetString() ?? "" : "";
                string op    = el.TryGetProperty("operator", out var o) ? o.GetString() ?? "" : "";
                string val   = el.TryGetProperty("value", out var v)   ? v.GetString() ?? "" : "";
                string? val2 = el.TryGetProperty("value2", out var v2) ? v2.GetString() : null;
                // Rules without a field or operator are dropped. Value defaults to "" and value2
                // may stay null.
                if (!string.IsNullOrEmpty(field) && !string.IsNullOrEmpty(op))
                    result.Add(new SmartRule(field, op, val, val2));
            }
        }
        catch { }
        return result;
    }
}

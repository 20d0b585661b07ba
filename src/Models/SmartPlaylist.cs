/*
 * Positional records for a smart playlist and its field, operator and value rules.
 */
namespace NexusM.Models;

public record SmartRule(string Field, string Operator, string Value, string? Value2);

public record SmartPlaylistDef(int Id, string Name, string? Description, string MatchMode,
    List<SmartRule> Rules, string SortField, string SortDirection, int Limit);

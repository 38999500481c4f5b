/*
 * Enabled unless a named environment variable, trimmed, matches a given value case-insensitively.
 */
namespace RalveTo.Nesting;

internal static class TerminalPairRepackPolicy
{
  internal static bool Enabled => !string.Equals(Environment.GetEnvironmentVariable(vj.avp.rZ())?.Trim(), vj.avp.O(), StringComparison.OrdinalIgnoreCase);
}

/*
 * Defines three named kinds, with None as the default value zero.
 */
namespace RalveTo.Core;

public enum ToleranceCopyKind
{
    None,

    ShortfallAllowed,

    Overproduction
}

/*
 * Ten leader abilities. Pulse gives Galvanic and Riftstorm its default damage.
 */
namespace BazaarGauntlet
{
    internal enum CommandAbility { Kindle, Carapace, Hymn, Toll, Hex, Shatter, Galvanic, Collapse, Warcry, Riftstorm }
}

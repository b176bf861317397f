/*
 * Outcomes a company command can report; Hired and Dismissed are the successes.
 */
namespace BazaarGauntlet
{
    internal enum CommandResult { Unknown, Throttled, Unavailable, Locked, AlreadyCommanding, NoCapacity, Unaffordable, Hired, Dismissed, NotCommanding }
}

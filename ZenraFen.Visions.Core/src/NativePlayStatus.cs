/*
 * Builds the status text and joined flag for one of two players. It checks in order: closed game,
 * missing roles, then three non-co-op phases, where player 0 shows the first role's name and
 * player 1 gets not-joined text. Any other phase counts as joined if a role exists for that
 * player.
 */
namespace ZenraFen;

/// <summary>Larger-window presentation contract: remap and connection stay game diagnostics.</summary>
public sealed record NativePlayStatus(string Text, bool Joined)
{
    public static NativePlayStatus ForPlayer(NativeRolesSnapshot? roles, int player,
        int plannedSlot, bool gameRunning)
    {
        if (player is < 0 or > 1 || plannedSlot is < 0 or > 3)
            throw new ArgumentOutOfRangeException();
        if (!gameRunning)
            return new("Game is closed", false);
        if (roles is null)
            return new("Co-op status unavailable · checking game", false);
        if (roles.Phase == "solo-town")
            return new(player == 0 ? $"Solo town · {roles.Players[0].Name}"
                : "Co-op unavailable in town", false);
        if (roles.Phase == "reconnect")
            return new(player == 0 ? $"Solo · {roles.Players[0].Name}"
                : "Waiting for co-op reconnect", false);
        if (roles.Phase == "restored")
            return new(player == 0 ? $"Solo · {roles.Players[0].Name}"
                : "Not joined · Start / Options / +", false);
        var role = roles.Players.ElementAtOrDefault(player);
        // A controller that differs from the planned slot is appended; planned 1 with ControllerId
        // 2 gives "Joined · name · game slot 2".
        return role is null
            ? new("Co-op status unavailable · checking game", false)
            : new($"Joined · {role.Name}" + (role.ControllerId == plannedSlot
                  ? string.Empty : $" · game slot {role.ControllerId}"), true);
    }
}

namespace EclipseLauncher;

/// <summary>
/// What the player can install, and what they chose.
/// </summary>
public enum InstallChoice
{
    /// <summary>They closed the picker. Nothing changes.</summary>
    Cancelled,
    /// <summary>Lay the client down at the folder they gave.</summary>
    Install,
    /// <summary>A client is already there. Record it and play.</summary>
    UseExisting
}

/// <summary>
/// How the launcher's own update went.
/// </summary>
public enum SelfUpdateOutcome
{
    /// <summary>
    /// Already current; nothing was downloaded.
    /// </summary>
    NotNeeded,
    /// <summary>
    /// An update existed but the player turned it down.
    /// </summary>
    Declined,
    /// <summary>
    /// The update was tried and did not complete; the running copy stays.
    /// </summary>
    Failed,
    /// <summary>A new copy was installed; this process gives way.</summary>
    Restarting
}

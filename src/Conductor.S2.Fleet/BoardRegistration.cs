namespace Conductor.S2.Fleet;

/// <summary>What one board needs done, given what the console and the board both say.</summary>
public enum BoardRegistrationVerdict
{
    /// <summary>The console is not registered, so there is nothing to offer a board.</summary>
    ConsoleNotRegistered,

    /// <summary>The board's address is not known yet.</summary>
    NoAddress,

    /// <summary>The board has not reported which MAC it has.</summary>
    MacUnknown,

    /// <summary>The board has not said whether it is registered.</summary>
    StateUnknown,

    /// <summary>The board is registered already; leave it be.</summary>
    AlreadyRegistered,

    /// <summary>Register it to the console's account.</summary>
    Register,
}

/// <summary>What MegaConsole's back-end did when asked to finish a board's registration.</summary>
public enum BoardRegistrationOutcome
{
    /// <summary>Left alone.</summary>
    None,

    /// <summary>The cloud accepted the registration and the board confirmed it.</summary>
    Registered,

    /// <summary>
    /// The cloud accepted it, so the board's registration page stops asking,
    /// but the board itself did not confirm it.  Reported separately from
    /// <see cref="Refused"/>, which means the cloud said no.
    /// </summary>
    RegisteredPromptPending,

    /// <summary>
    /// The cloud would not make the account because the email exists with a
    /// different account type.  Settled rather than transient: asking again
    /// does not change a cloud record.
    /// </summary>
    WrongAccountType,

    /// <summary>The cloud declined the registration; nothing was applied to the board.</summary>
    Refused,

    /// <summary>The board did not answer at all.</summary>
    BoardSilent,

    /// <summary>This firmware predates the endpoint; register it on its own page.</summary>
    NotSupported,
}

namespace BazaarGauntlet
{
    // The flow's phases in snapshot order; Cold is the idle state before a run starts.
    internal enum GauntletPhase { Idle, LoadingArena, Horde, Boss, AwaitingExit, FinalDecision, LoadingBazaar, Shopping, Won, Lost, Cold = Idle }
}

namespace Conductor.S2.Fleet;

public static partial class BoardRestart
{
    private readonly partial record struct Witness
    {
        /// <summary>Whether this answer names a board at all: a hostname, or a canId other than 0.</summary>
        public bool Names => Hostname is not null || CanId is > 0;
    }
}

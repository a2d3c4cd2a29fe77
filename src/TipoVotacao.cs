namespace BriveNex.ODL
{
    /// <summary>
    /// A unit's vote on an agenda item, stored as its integer value.
    /// </summary>
    public enum TipoVotacao
    {
        Favor,
        Contra,
        Abstencao,
        Ausencia
    }
}

namespace BriveNex.ODL
{
    /// <summary>
    /// Total votes and total per-mille share of every unit of a building: the quorum base.
    /// </summary>
    public class QuorumInfo
    {
        public int TotalVotos { get; set; }
        public double TotalPermilagem { get; set; }
    }
}

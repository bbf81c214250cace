namespace taldalio.models
{
    /// <summary>
    /// Names of the date values kept in the serverdata table.
    /// </summary>
    public class ServerData
    {
        public DateTime LastVacuumDate { get; set; }
    }
}

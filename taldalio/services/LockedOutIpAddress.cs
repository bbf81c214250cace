namespace taldalio.services
{
    /// <summary>
    /// An address locked out by AutoLockout, and until when.
    /// </summary>
    public class LockedOutIpAddress
    {
        public int RecNo { get; set; }
        public string IpAddress { get; set; } = string.Empty;
        public DateTime LockedAt { get; set; }
        public DateTime LockedUntil { get; set; }
    }
}

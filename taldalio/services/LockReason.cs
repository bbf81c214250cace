namespace taldalio.services
{
    /// <summary>
    /// AbuseIPDB report categories passed to AutoLockout with a failure.
    /// </summary>
    public static class LockReason
    {
        public const string Attempts = "18";       // Brute-Force
        public const string Invalid = "18";        // Brute-Force
        public const string InvalidContent = "11"; // Email Spam
    }
}

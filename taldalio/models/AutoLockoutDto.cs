/*
 * Holds automatic lockout settings: Enable starts false, ErrorCount at 5, TimePeriod at 10 and
 * LockOutFor at 180.
 */
using Microsoft.AspNetCore.Http;

namespace taldalio.models
{
    public class AutoLockoutDto
    {
        public bool Enable { get; set; }
        public int ErrorCount { get; set; } = 5;
        public int TimePeriod { get; set; } = 10;
        public int LockOutFor { get; set; } = 180;
    }
}

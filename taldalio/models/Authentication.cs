/*
 * Checks a submitted login against one administrator account. The expected name and password come
 * from environment variables, with configuration used as the fallback. IsAuthenticated rejects the
 * login if either expected value or either supplied value is empty. It then compares the name
 * case-insensitively under the current culture and checks the password with PasswordMatches.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;

namespace taldalio.models
{
    public class Authentication : IAuthentication
    {
        private readonly IConfiguration _config;

        public Authentication(IConfiguration config)
        {
            _config = config;
        }

        public bool IsAuthenticated(UserLogin userLogin)
        {
            // Local Admin:
            // 1. Environment Variables (Highest Priority)
            // 2. Configuration (Fallback; appsettings.json ships "Admin" / "admin")

            string adminUser = Environment.GetEnvironmentVariable("ADMIN_USERNAME") ?? "";
            string adminPass = Environment.GetEnvironmentVariable("ADMIN_PASSWORD") ?? "";

            // Each value falls back on its own, so ADMIN_USERNAME can come from the environment
            // while the password still comes from "Admin:Password".
            string configUser = !string.IsNullOrEmpty(adminUser) ? adminUser : (_config.GetValue<string>("Admin:UserName") ?? "");
            string configPass = !string.IsNullOrEmpty(adminPass) ? adminPass : (_config.GetValue<string>("Admin:Password") ?? "");

            // Safety check - configured values may be empty
            if (string.IsNullOrEmpty(configUser) || string.IsNullOrEmpty(configPass))
            {
                return false;
            }

            if (string.IsNullOrEmpty(userLogin.UserName) || string.IsNullOrEmpty(userLogin.Password))
            {
                return false;
            }

            return (userLogin.UserName.Equals(configUser, StringComparison.CurrentCultureIgnoreCase) &&
                   PasswordMatches(userLogin.Password, configPass));
        }

        private static bool PasswordMatches(string supplied, string expected)
        {
            // Compares the UTF-16 bytes of both strings in time that does not depend on where they
            // differ; strings of different lengths return false.
            return CryptographicOperations.FixedTimeEquals(
                MemoryMarshal.AsBytes(supplied.AsSpan()),
                MemoryMarshal.AsBytes(expected.AsSpan()));
        }
    }
}

/*
 * Calls the program's Security and Authentication helpers directly, with no server running.
 * Encryption must give the same stored text on every call and decrypt back to the input. Foreign
 * or altered values must decrypt to null. The admin must match the configured name and password.
 */
using Microsoft.Extensions.Configuration;
using taldalio.models;
using taldalio.utils;

namespace taldalio.Tests;

public class SecurityTests
{
    [Theory]
    [InlineData("secret")]
    [InlineData("")]
    [InlineData("pässwörd €")]
    public void EncryptIsDeterministicAndDecryptReversesIt(string password)
    {
        string stored = Security.Encrypt(password);
        Assert.Equal(stored, Security.Encrypt(password));
        Assert.Equal(password, Security.Decrypt(stored));
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData("AAAA")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public void ForeignValueDecryptsToNull(string stored)
    {
        Assert.Null(Security.Decrypt(stored));
    }

    [Fact]
    public void AlteredValueDecryptsToNull()
    {
        byte[] data = Convert.FromBase64String(Security.Encrypt("secret"));
        // Flipping the lowest bit of the last byte keeps the text valid base64 but changes its
        // content, so Decrypt has to detect the change itself.
        data[^1] ^= 1;
        Assert.Null(Security.Decrypt(Convert.ToBase64String(data)));
    }

    [Fact]
    public void AdminSignsInOnlyWithTheConfiguredNameAndPassword()
    {
        var login = new UserLogin { UserName = "Admin", Password = "admin" };
        var configured = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Admin:UserName"] = "Admin", ["Admin:Password"] = "admin" }).Build();

        Assert.True(new Authentication(configured).IsAuthenticated(login));
        // With no Admin settings at all, the same name and password are refused.
        Assert.False(new Authentication(new ConfigurationBuilder().Build()).IsAuthenticated(login));
    }
}

/*
 * Holds a user name and password pair, both settable after construction.
 */
namespace taldalio.net;

public class AuthInfo(string userName, string password)
{
    #region Fields

    public string UserName { get; set; } = userName;

    public string Password { get; set; } = password;

    #endregion
}

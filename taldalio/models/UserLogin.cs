namespace taldalio.models;

//
// UserLogin.cs
//
// This file contains the UserLogin model class and IAuthentication interface
// which handle user authentication data structures and contracts for login
// credential validation.
//
// Purpose:
// - Define user login credential data structure
// - Establish authentication service contract
// - Support username/password validation
// - Enable pluggable authentication implementations
//
// Authentication Features:
// - Username and password storage
// - Interface for customizable authentication providers
// - Boolean result for authentication verification
//

/// <summary>
/// Data transfer object representing user login credentials.
/// Contains username and password for authentication purposes.
/// </summary>
public class UserLogin
{
    /// <summary>
    /// User's login username or email address.
    /// </summary>
    public string? UserName { get; set; }
    
    /// <summary>
    /// User's account password for authentication.
    /// </summary>
    public string? Password { get; set; }
}

/// <summary>
/// Interface defining the contract for user authentication services.
/// Implementations should validate user credentials against the authentication store.
/// </summary>
public interface IAuthentication
{
    /// <summary>
    /// Validates user login credentials against the authentication store.
    /// </summary>
    /// <param name="userLogin">User login credentials to validate.</param>
    /// <returns>True if credentials are valid, false otherwise.</returns>
    public bool IsAuthenticated(UserLogin userLogin);
}

namespace taldalio.net
{
	/// <summary>
	/// The SASL mechanism a client uses when Auth is set.
	/// </summary>
	public enum AuthType
	{
		Plain,
		Login
	}
}

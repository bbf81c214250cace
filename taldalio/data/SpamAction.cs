/*
 * Lists the possible responses when a message is judged spam.
 */
namespace taldalio.data;

/// <summary>
/// None is the value zero, so it is the default for any unset SpamAction.
/// </summary>
public enum SpamAction { None, Reject, Quarantine }

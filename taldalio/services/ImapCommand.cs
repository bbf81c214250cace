/*
 * Splits a raw IMAP command line into tag, command name and arguments, all inside the CmdString
 * setter that the constructor calls. Reading CmdString back joins only tag and command with one
 * space.
 */
using taldalio.utils;
using System;

namespace taldalio.services
{
    public class ImapCommand
    {
        public string Tag { get; set; }
        public string Command { get; set; }
        public string Arguments { get; set; }

        public string CmdString
        {
            get => $"{Tag} {Command}";
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    Tag = "";
                    Command = "";
                    return;
                }

                var spaceIdx1 = value.IndexOf(' ');
                // A value with no space, or one whose first character is a space, becomes the tag
                // alone with an empty command.
                if (spaceIdx1 <= 0)
                {
                    Tag = value;
                    Command = "";
                    return;
                }

                Tag = value.Substring(0, spaceIdx1).Trim();
                var rest = value.Substring(spaceIdx1).Trim();

                // For AUTHENTICATE the mechanism is joined to the command name, so "A1
                // AUTHENTICATE PLAIN xyz" gives command "AUTHENTICATE_PLAIN" and arguments taken
                // from "xyz".
                if (rest.ToLower().StartsWith("authenticate "))
                {
                    var spaceIdx2 = rest.IndexOf(' ');
                    if (spaceIdx2 > 0)
                        rest = rest.Substring(0, spaceIdx2) + "_" + rest.Substring(spaceIdx2 + 1);
                }

                var spaceIdx = rest.IndexOf(' ');
                if (spaceIdx > -1)
                {
                    Command = rest.Substring(0, spaceIdx).Trim();
                    Arguments = StringUtils.Unbracket(rest.Substring(spaceIdx).Trim());
                }
                else
                {
                    Command = rest;
                    Arguments = "";
                }
            }
        }

        public ImapCommand(string cmdString)
        {
            CmdString = cmdString;
        }
    }
}

/*
 * Splits one client command line into a Command word and a list of Arguments. It first rewrites
 * the multi-word forms MAIL FROM:, RCPT TO:, AUTH LOGIN, AUTH PLAIN and AUTH CRAM-MD5 into single
 * underscore-joined words. CmdString's getter rebuilds the line by joining the parts with single
 * spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace taldalio.services;

public class ServerCommand
{
    private readonly CultureInfo culture;

    /// <summary>
    /// The setter copies into the existing list, so the list instance handed out by the getter
    /// stays the same.
    /// </summary>
    public List<string> Arguments
    {
        get
        {
            return arguments;
        }
        set
        {
            arguments.Clear();
            foreach (string arg in value)
            {
                arguments.Add(arg);
            }
        }
    }

    public string CmdString
    {
        get
        {
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(Command);
            foreach (string arg in arguments)
            {
                strBuilder.Append(" " + arg);
            }
            return strBuilder.ToString();
        }
        // Prefixes are matched case-insensitively with the given culture, but the rest of the line
        // keeps its case. E.g. "MAIL FROM:<a@b>" becomes "mail_from:<a@b>", then a space is
        // inserted after the colon. The split then gives Command "mail_from:" and the argument
        // "<a@b>".
        set
        {
            string str = value;
            arguments.Clear();
            Command = "";

            bool colonSeen = false;
            if (str.ToLower(culture).IndexOf("mail from:") == 0)
            {
                str = "mail_from" + str.Substring(9);
                colonSeen = true;
            }
            if (str.ToLower(culture).IndexOf("rcpt to:") == 0)
            {
                str = "rcpt_to" + str.Substring(7);
                colonSeen = true;
            }
            if (str.ToLower(culture).IndexOf("auth login") == 0)
            {
                // A bare "auth login" becomes just "auth_login"; otherwise the text after the
                // tenth character follows it and becomes the arguments.
                if (str.Trim().Length == 10)
                {
                    str = "auth_login";
                }
                else
                {
                    str = "auth_login" + str.Substring(10);
                }
            }
            if (str.ToLower(culture).IndexOf("auth plain") == 0)
            {
                if (str.Trim().Length == 10)
                {
                    str = "auth_plain";
                }
                else
                {
                    str = "auth_plain" + str.Substring(10);
                }
            }
            if (str.ToLower(culture).IndexOf("auth cram-md5") == 0)
            {
                // Anything after AUTH CRAM-MD5 is discarded.
                str = "auth_cram-md5";
            }

            if (colonSeen == true)
            {
                int colon = str.IndexOf(':');
                if (colon > -1 && str.Length > colon + 1 && str[colon + 1] != ' ')
                {
                    str = str.Insert(colon + 1, " ");
                }
            }
            // Runs of spaces are collapsed so the split below yields no empty arguments between
            // words.
            while (str.IndexOf("  ") > -1)
            {
                str = str.Replace("  ", " ");
            }

            // Split always yields at least one element, so an empty line gives Command "" and no
            // arguments.
            string[] parts = str.Split(new char[] { ' ' });
            if (parts != null && parts.Length >= 1)
            {
                Command = parts[0];
                for (int i = 1; i < parts.Length; i++)
                {
                    arguments.Add(parts[i]);
                }
            }
        }
    }

    public string Command { get; set; } = "";

    private readonly List<string> arguments = [];

    public ServerCommand(string cmd, CultureInfo culture)
    {
        this.culture = culture;
        CmdString = cmd.Trim();
    }
}

/*
 * Builds a Dutch letter salutation from a member's name. It tries the known title prefixes first.
 * If none fits, it falls back to a greeting by first name, or by surname when the name starts with
 * an initial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuaraNo.Cms.Mailing.Entities;

namespace QuaraNo.Cms.Mailing.Common
{
    public static class MailingExtensions
    {
        /// <summary>
        /// Each title prefix maps to its formal greeting. Prefixes are matched case-insensitively,
        /// at the start of the name only.
        /// </summary>
        public static Dictionary<string, string> matches = new Dictionary<string, string>
        {
            { "de heer", "Geachte heer" },
            { "de heer/mevr.", "Geachte heer/mevr." },
            { "de heer/mevr", "Geachte heer/mevr." },
            { "de heer/mevrouw", "Geachte heer/mevr." },
            { "mevrouw", "Geachte mevrouw" }
        };

        /// <summary>
        /// Matches a leading single letter followed by a dot, such as "J." in "J. Jansen".
        /// </summary>
        public static Regex initials = new Regex("^[a-z]\\.", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static string GetAanhef(this MailingMemberEntity entity)
        {
            return GetAanhef(entity.Name);
        }

        public static string GetAanhef(this string nameString)
        {
            string slimmed = nameString.Slim();
            string salutation = null;

            // Longest keys are tried first, so "de heer/mevrouw" wins over its prefix "de heer".
            foreach (string key in matches.Keys.OrderByDescending(k => k.Length))
            {
                if (slimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = slimmed.Substring(key.Length).Slim().Split(' ');
                    // Worked case: "de heer J. Jansen" leaves ["J.", "Jansen"], so the first part
                    // is dropped and the result is "Geachte heer Jansen".
                    if (parts.Length > 1 || initials.IsMatch(parts[0]))
                    {
                        salutation = matches[key] + " " + CombineFrom(parts, 1);
                        break;
                    }

                    // A lone word after the title is kept whole, so "mevrouw Bakker" gives
                    // "Geachte mevrouw Bakker".
                    salutation = matches[key] + " " + slimmed.Substring(key.Length).Slim();
                    break;
                }
            }

            if (string.IsNullOrEmpty(salutation))
            {
                string[] parts = slimmed.Split(' ');
                string firstName = parts[0];
                // "P. Jansen" gives "Geachte Jansen", while "Piet Jansen" gives "Beste Piet".
                if (firstName.Length == 1 || initials.IsMatch(firstName))
                {
                    salutation = "Geachte " + CombineFrom(parts, 1);
                }
                else
                {
                    salutation = $"Beste {firstName}";
                }
            }

            if (string.IsNullOrEmpty(salutation))
            {
                return slimmed;
            }

            return salutation;
        }

        /// <summary>
        /// Joins items from index `from` onward with single spaces. It returns an empty string when
        /// `from` is at or past the end.
        /// </summary>
        public static string CombineFrom(this string[] items, int from)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = from; i < items.Length; i++)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(" ");
                }

                stringBuilder.Append(items[i]);
            }

            return stringBuilder.ToString();
        }
    }
}

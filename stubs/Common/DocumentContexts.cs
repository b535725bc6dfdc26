// Stand-in for the DocumentContexts tokenizer library: splits text into tags and text between TokenStart and TokenEnd.
using System;
using System.Collections.Generic;

namespace DocumentContexts
{
    public enum ParserSegmentType
    {
        Text,
        Tag
    }

    public enum TagParameters
    {
        None,
        Multiple
    }

    // One segment: where it starts, its kind, the index of the last character of a tag's name, and whether the tag has parameters.
    public class TextToken
    {
        public int Index { get; set; }

        public int EndName { get; set; }

        public ParserSegmentType SegmentType { get; set; }

        public TagParameters Parameters { get; set; }
    }

    public class TokenTextAnalyser
    {
        public char TokenStart { get; set; }

        public char TokenEnd { get; set; }

        public bool AllowNamespaceInName { get; set; }

        /// <summary>
        /// The segments of the text in order: a tag is TokenStart, an optional '/', a name and anything up to TokenEnd
        /// (outside quotes); everything between tags is one text segment.
        /// </summary>
        public List<TextToken> Tokenize(ReadOnlySpan<char> text)
        {
            var tokens = new List<TextToken>();
            var i = 0;
            while (i < text.Length)
            {
                var tag = text[i] == TokenStart ? ReadTag(text, i) : null;
                if (tag != null)
                {
                    tokens.Add(tag.Value.Token);
                    i = tag.Value.End + 1;
                    continue;
                }
                if (tokens.Count == 0 || tokens[^1].SegmentType != ParserSegmentType.Text)
                    tokens.Add(new TextToken { Index = i, SegmentType = ParserSegmentType.Text });
                i++;
            }
            return tokens;
        }

        // The name="value" parameters of a tag segment of the given length, in order.
        public List<KeyValuePair<string, string>> MultipleParameters(string text, TextToken token, int length)
        {
            var result = new List<KeyValuePair<string, string>>();
            var end = token.Index + length - 1; // the TokenEnd
            var i = token.EndName + 1;
            while (i < end)
            {
                if (char.IsWhiteSpace(text[i]) || text[i] == '/')
                {
                    i++;
                    continue;
                }
                var start = i;
                while (i < end && !char.IsWhiteSpace(text[i]) && text[i] != '=' && text[i] != '/')
                    i++;
                var key = text.Substring(start, i - start);
                var value = "";
                var j = i;
                while (j < end && char.IsWhiteSpace(text[j]))
                    j++;
                if (j < end && text[j] == '=')
                {
                    i = j + 1;
                    while (i < end && char.IsWhiteSpace(text[i]))
                        i++;
                    var quote = i < end && (text[i] == '"' || text[i] == '\'') ? text[i] : '\0';
                    start = quote == '\0' ? i : ++i;
                    while (i < end && (quote == '\0' ? !char.IsWhiteSpace(text[i]) : text[i] != quote))
                        i++;
                    value = text.Substring(start, i - start);
                    if (quote != '\0')
                        i++;
                }
                result.Add(new KeyValuePair<string, string>(key, value));
            }
            return result;
        }

        private (TextToken Token, int End)? ReadTag(ReadOnlySpan<char> text, int start)
        {
            var i = start + 1;
            if (i < text.Length && text[i] == '/')
                i++;
            var nameStart = i;
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '_' || (AllowNamespaceInName && text[i] == ':' && i > nameStart)))
                i++;
            if (i == nameStart || !char.IsLetter(text[nameStart]))
                return null;
            var endName = i - 1;
            var hasParameters = false;
            var quote = '\0';
            for (; i < text.Length; i++)
            {
                var c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == TokenEnd)
                {
                    var token = new TextToken { Index = start, EndName = endName, SegmentType = ParserSegmentType.Tag, Parameters = hasParameters ? TagParameters.Multiple : TagParameters.None };
                    return (token, i);
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (!char.IsWhiteSpace(c) && c != '/')
                    hasParameters = true;
            }
            return null;
        }
    }
}

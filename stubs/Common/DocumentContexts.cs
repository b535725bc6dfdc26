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

        public List<TextToken> Tokenize(ReadOnlySpan<char> text)
        {
            throw new NotImplementedException("issue 8");
        }

        // The name="value" parameters of a tag segment of the given length, in order.
        public List<KeyValuePair<string, string>> MultipleParameters(string text, TextToken token, int length)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}

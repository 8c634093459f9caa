using System;
using System.Collections.Generic;

namespace GUI
{
    /// <summary>
    /// A friendly name shared by the studies of one document, such as "swift-otter-fjord-lantern":
    /// made once per document id and handed out again for it.
    /// </summary>
    public static class SessionName
    {
        private static readonly string[] Adjectives = { "swift", "quiet", "amber", "bold", "calm", "bright", "misty", "golden", "silver", "gentle", "brisk", "lucky" };
        private static readonly string[] Animals = { "otter", "heron", "lynx", "falcon", "badger", "marten", "ibis", "fox", "wren", "seal", "hare", "crane" };
        private static readonly string[] Places = { "fjord", "delta", "ridge", "meadow", "canyon", "harbor", "glacier", "dune", "cove", "mesa", "grove", "reef" };
        private static readonly string[] Things = { "lantern", "compass", "anchor", "kite", "beacon", "quill", "prism", "bell", "sail", "lens", "drum", "loom" };

        private static readonly Dictionary<Guid, string> Names = new();
        private static readonly Random Random = new();

        public static string Shared(Guid documentId)
        {
            lock (Names)
            {
                if (!Names.TryGetValue(documentId, out string name))
                {
                    name = string.Join("-", Pick(Adjectives), Pick(Animals), Pick(Places), Pick(Things));
                    Names[documentId] = name;
                }
                return name;
            }
        }

        /// <summary>Makes <paramref name="name"/> the shared name of that document.</summary>
        public static void Adopt(Guid documentId, string name)
        {
            lock (Names) Names[documentId] = name;
        }

        private static string Pick(string[] words) => words[Random.Next(words.Length)];
    }
}

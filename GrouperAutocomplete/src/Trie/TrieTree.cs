using System;
using System.Collections.Generic;
using System.Linq;

namespace GrouperAutocomplete.Trie
{
    /// <summary>
    /// Prefix tree of code values. Matching is case-insensitive by default, but stored words keep
    /// the case they were added with.
    /// </summary>
    public class TrieTree
    {
        private readonly Node _headNode = new Node('\0', null);

        /// <summary>
        /// Adds a new value to the tree. This should typically be a single word that the auto-complete function would be searching for.
        /// </summary>
        /// <param name="value">The new word to add.</param>
        public void AddWord(string value)
        {
            Node lastNode = _headNode;

            for (int i = 0; i < value.Length; i++)
            {
                // Nodes are shared between words that share a prefix, e.g. "A01" and "A012" both
                // use the path A-0-1.
                if (!lastNode.ChildNodes.ContainsKey(value[i]))
                {
                    //Add a new child node
                    lastNode.ChildNodes.Add(value[i], new Node(value[i], lastNode));
                }

                lastNode = lastNode.ChildNodes[value[i]];
            }

            //We have reached the end of the word, record the fact that this is a valid word for the sake of the 'Exist' call
            lastNode.CompletedWord = true;
        }

        /// <summary>
        /// Returns whether a particular value exists within the Tree.
        /// </summary>
        /// <param name="value">The value to check for.</param>
        /// <returns>Returns True if value exists in the tree (requires the tree to be built up)</returns>
        public bool Exists(string value)
        {
            Node current = _headNode;
            for (int i = 0; i < value.Length; i++)
            {
                if (!current.ChildNodes.ContainsKey(value[i]))
                {
                    return false;
                }
                current = current.ChildNodes[value[i]];
            }

            // A prefix that exists only as the start of longer words returns false here.
            return current.CompletedWord;
        }

        private Node FindNode(string partialString, bool caseSensitive)
        {
            var current = _headNode;
            if (partialString != null)
            {
                // The lower and upper strings are indexed alongside the input, so this assumes
                // case mapping keeps the length the same.
                var lower = partialString.ToLower();
                var upper = partialString.ToUpper();
                for (int i = 0; i < partialString.Length; i++)
                {
                    Node nextNode = null;
                    if (caseSensitive)
                    {
                        if (!current.ChildNodes.TryGetValue(partialString[i], out nextNode))
                        {
                            return null;
                        }
                    }
                    else if (!current.ChildNodes.TryGetValue(lower[i], out nextNode) && !current.ChildNodes.TryGetValue(upper[i], out nextNode))
                    {
                        return null;
                    }
                    current = nextNode;
                }
            }

            // A null or empty prefix returns the root, so every word in the tree is a candidate.
            return current;
        }

        /// <summary>
        /// Returns the autocomplete suggestions from a node in a Breadth-first search iteration
        /// </summary>
        /// <param name="partialString">The partial string to autocomplete</param>
        /// <param name="maxReturn">The maximum number of results to return. Breadth-first search iteration will return up to maxReturn options if available rather than the maxReturn options starting with an alphabetically high character. BFS exits early, so selecting maxReturn (default 10) to be optimal for what is needed saves computation time.</param>
        /// <returns>Up to maxReturn autocomplete results.</returns>
        /// <remarks>A breadth-first search iteration provides alphabetically near results rather than alphabetically close results. This means that 'B' will include 'Aaa', 'Baa' before 'Bca', 'Bcb', 'Bcc' after with a maxReturn of 5. A depth-first search iteration search would return 'Baa', 'Bca, 'Bcb', 'Bcc', 'Caa'.</remarks>
        public IEnumerable<string> AutoCompleteBreadth(string partialString, bool caseSensitive = false, int maxReturn = 10)
        {
            //A BFS + DFS (at maxReturn depth) search
            var possibleResults = new Queue<Node>();
            var node = FindNode(partialString, caseSensitive);
            if (node != null)
            {
                if (node.CompletedWord) possibleResults.Enqueue(node);
                foreach (var child in node.ChildNodes)
                {
                    // The limit is checked only before each child, and the exact-match node
                    // counted earlier uses a slot, so more than maxReturn results can still come
                    // back when the matched node and several children are all words.
                    if (possibleResults.Count >= maxReturn) break;

                    if (child.Value.CompletedWord)
                    {
                        possibleResults.Enqueue(child.Value);
                    }
                    else
                    {
                        // Each child that is not itself a word adds at most one word from its
                        // subtree: the first one the depth-first walk reaches. This spreads
                        // results across the next letter instead of filling up from one branch.
                        var maxChildReturn = 1;
                        child.Value.GetChildWordNodes(possibleResults, ref maxChildReturn);
                    }
                }
            }

            // Select is deferred, so node strings are only built when the result is enumerated.
            return possibleResults.Select(t => t.ToString());
        }

        /// <summary>
        /// Returns the Autocomplete suggestions for a partial string in Depth-First Iteration
        /// </summary>
        /// <param name="partialString">The partial string to autocomplete</param>
        /// <param name="maxReturn">The maximum number of results to return</param>
        public IEnumerable<string> AutoComplete(string partialString, bool caseSensitive= false, int maxReturn = 10)
        {
            //A DFS search
            var wordNodes = new Queue<Node>();
            var node = FindNode(partialString, caseSensitive);
            if (node != null)
            {
                // The exact match takes one of the maxReturn places.
                if (node.CompletedWord)
                {
                    wordNodes.Enqueue(node);
                    maxReturn--;
                }
                node.GetChildWordNodes(wordNodes, ref maxReturn);
            }

            return wordNodes.Select(t => t.ToString());
        }
    }
}

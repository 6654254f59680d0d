using System.Collections.Generic;
using System.Text;

namespace GrouperAutocomplete.Trie
{
    /// <summary>
    /// A trie node. A word is never stored whole; it is rebuilt by walking parent links back up to
    /// the root.
    /// </summary>
    internal class Node
    {
        /// <summary>
        /// This node's char value. The '\0' is the root node value
        /// </summary>
        public readonly char Letter;

        /// <summary>
        /// A reference to the node's parent.
        /// </summary>
        public Node ParentNode;

        /// <summary>
        /// A dictionary of characters to the following node.
        /// </summary>
        public Dictionary<char, Node> ChildNodes;

        /// <summary>
        /// Determines whether this node's Value is a valid word.
        /// </summary>
        public bool CompletedWord;

        public Node(char letter, Node parent)
        {
            Letter = letter;
            ParentNode = parent;
            CompletedWord = false;
            ChildNodes = new Dictionary<char, Node>();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            var node = this;
            // The root is the only node with no parent, so its '\0' letter is never included; the
            // root itself yields "".
            while (node.ParentNode != null)
            {
                sb.Insert(0, node.Letter);
                node = node.ParentNode;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Performs a Breadth-first search of all sub-nodes, adding each CompletedWord to the queue including the sub-node at the counter level, then decrementing the counter
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="counter"></param>
        public void GetChildWordNodesBreadth(Queue<Node> queue, ref int counter)
        {
            // Fills counter slots with completed words one level at a time, then recurses into
            // each child with whatever is left.
            foreach (var node in ChildNodes.Values)
            {
                if (counter <= 0)
                {
                    break;
                }
                if (node.CompletedWord)
                {
                    queue.Enqueue(node);
                    counter--;
                }
            }

            // Recursion runs child by child, so the first child's whole subtree is searched before
            // the second child's deeper levels; the order is only breadth-first within each call.
            if (counter > 0)
            {
                foreach (var node in ChildNodes.Values)
                {
                    node.GetChildWordNodesBreadth(queue, ref counter);
                }
            }
        }

        /// <summary>
        /// Performs a Depth-first search of all sub-nodes, adding each CompletedWord to the queue down to the counter depth
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="counter"></param>
        public void GetChildWordNodes(Queue<Node> queue, ref int counter)
        {
            // Pre-order walk in dictionary enumeration order. Because counter is passed by ref,
            // the budget is shared across every level of the recursion and stops the walk once it
            // reaches zero.
            foreach (var node in ChildNodes.Values)
            {
                if (counter <= 0) return;

                if (node.CompletedWord)
                {
                    queue.Enqueue(node);
                    counter--;
                }
                node.GetChildWordNodes(queue, ref counter);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.ResultDataStructures
{
    /// <summary>
    /// A protocol's calculations as a tree: measurement steps at the roots, result steps below.
    /// </summary>
    public class ResultTree : IResultTree
    {
        public ResultTree(List<ResultTreeNode> roots)
        {
            Roots = roots;
        }

        public List<ResultTreeNode> Roots { get; }

        /// <summary>Visits every node, parents before their children.</summary>
        public void TraverseTree(Action<ResultTreeNode> action)
        {
            Roots.ForEach(r => r.Traverse(action));
        }

        /// <summary>True when the match holds for any node.</summary>
        public bool TraverseTree(HashSet<Guid> ids, Func<ResultTreeNode, HashSet<Guid>, bool> match)
        {
            var found = false;
            TraverseTree(n => found = found || match(n, ids));
            return found;
        }

        /// <summary>The first step that the match returns, or null.</summary>
        public Step TraverseTree(Func<ResultTreeNode, Step> match)
        {
            Step found = null;
            TraverseTree((Action<ResultTreeNode>)(n => found = found ?? match(n)));
            return found;
        }
    }

    public class ResultTreeNode : IResultTreeNode
    {
        public ResultTreeNode(Step step, ICalculation calculation, ResultTreeNode parent)
        {
            Step = step;
            Calculation = calculation;
            Parent = parent;
        }

        public Step Step { get; }
        public ICalculation Calculation { get; }
        public ResultTreeNode Parent { get; }
        public List<ResultTreeNode> Children { get; } = new List<ResultTreeNode>();

        /// <summary>The rows of the nearest node above that calculates.</summary>
        public IEnumerable<ResultRow> SourceRows
        {
            get
            {
                var node = Parent;
                while (node != null && node.Calculation == null)
                    node = node.Parent;
                return node == null ? Enumerable.Empty<ResultRow>() : node.Calculation.Item.ResultData;
            }
        }

        public void Traverse(Action<ResultTreeNode> action)
        {
            action(this);
            Children.ForEach(c => c.Traverse(action));
        }
    }

    public class RecalculateResponse
    {
        public Guid Requester { get; set; }
        public IResultTree ResultTree { get; set; }
    }
}

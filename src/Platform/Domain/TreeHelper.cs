using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    public static class TreeHelper
    {
        /// <summary>
        /// The result tree of a protocol: its measurement steps as roots, below each the root
        /// result steps that read it, below those their child result steps, in list order.
        /// </summary>
        public static Tree<Step> CreateResultTree(IEnumerable<Step> protocolSteps, IEnumerable<ResultStep> resultSteps)
        {
            Func<Step, Node<Step>> createNode = null;
            createNode = step => new Node<Step>(step.Id, step, resultSteps.Where(r => r.IsChildOf(step)).Select(createNode).ToList());
            return new Tree<Step>(protocolSteps.Where(s => s.Type.IsMeasurementStepType()).Select(createNode).ToList());
        }
    }

    public class Tree<T>
    {
        public Tree(List<Node<T>> roots)
        {
            Roots = roots;
        }

        public List<Node<T>> Roots { get; }
    }

    public class Node<T>
    {
        public Node(Guid id, T value, List<Node<T>> childs)
        {
            Id = id;
            Value = value;
            Childs = childs;
        }

        public Guid Id { get; }
        public T Value { get; }
        public List<Node<T>> Childs { get; }
    }
}

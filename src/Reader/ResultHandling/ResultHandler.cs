/*
 * Turns a protocol's steps into a result tree whose nodes carry calculations, then runs them on
 * request. The constructor builds the step tree with TreeHelper and maps it recursively: each root
 * gets a RawData calculation over the stored results and plate layout, lower nodes a calculation
 * chosen by step type or none. DoCalculations walks parents first, so each node reads rows its
 * nearest calculating ancestor already produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ResultHandling
{
    /// <summary>
    /// Builds a protocol's result tree, with a calculation for each node that has one, and runs
    /// the calculations.
    /// </summary>
    public class ResultHandler
    {
        private readonly IList<Result> _results;
        private readonly PlateLayout _plateLayout;
        private readonly Tuple<int, int> _referenceNumbers;

        public ResultHandler(Protocol protocol, IList<Result> results, PlateLayout plateLayout, Tuple<int, int> referenceNumbers)
        {
            // These fields must be set before the tree is built below, because CreateCalculation
            // reads them while creating each root's RawData.
            _results = results;
            _plateLayout = plateLayout;
            _referenceNumbers = referenceNumbers;
            ProtocolId = protocol.Id;
            var tree = TreeHelper.CreateResultTree(protocol.ProtocolSteps, protocol.ResultSteps);
            ResultTree = new ResultTree(tree.Roots.Select(r => CreateNode(r, null)).ToList());
        }

        public Guid ProtocolId { get; }
        public ResultTree ResultTree { get; }

        public event EventHandler<ResultTreeNode> CalculationReady;
        public event EventHandler<ResultTree> CalculationsUpdated;

        /// <summary>
        /// Calculates the nodes of the listed steps, or all nodes for null, in tree order.
        /// </summary>
        public void DoCalculations(List<Guid> stepIds)
        {
            ResultTree.TraverseTree(node =>
            {
                // A node left out of the list keeps its previous rows, and its children still read
                // those; an empty list calculates nothing, yet CalculationsUpdated still fires.
                if (node.Calculation == null || (stepIds != null && !stepIds.Contains(node.Step.Id)))
                    return;
                node.Calculation.Calculate(node.SourceRows);
                CalculationReady?.Invoke(this, node);
            });
            CalculationsUpdated?.Invoke(this, ResultTree);
        }

        private ResultTreeNode CreateNode(Node<Step> node, ResultTreeNode parent)
        {
            // The node exists before its children are made, so each child can hold it as Parent; a
            // root gets raw data whatever its step type.
            var treeNode = new ResultTreeNode(node.Value, CreateCalculation(node.Value, parent == null), parent);
            treeNode.Children.AddRange(node.Childs.Select(c => CreateNode(c, treeNode)));
            return treeNode;
        }

        // The raw data is read at the last reference number: a kinetic run's end point.
        private ICalculation CreateCalculation(Step step, bool isRoot)
        {
            if (isRoot)
                return new RawData(step, _results, _plateLayout, _referenceNumbers.Item2);
            if (step is StandardCurveStep standardCurveStep)
                return new StandardCurve(standardCurveStep);
            if (step is DoseResponseStep doseResponseStep)
                return new DoseResponse(doseResponseStep);
            if (step is QualityControlStep qualityControlStep)
                return new QualityControl(qualityControlStep);
            return null;
        }
    }
}

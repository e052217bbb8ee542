/*
 * Runs result calculations for a session and builds summaries from the calculated tree. One
 * ResultHandler is kept between calls. It is reused while the session's protocol id matches its
 * own, and it is replaced on a full recalculation, on a bypass, or when the protocol changes. For
 * a change to one step, the service tries to narrow recalculation to that step and its downstream
 * steps. It passes a null list instead when ProtocolRef steps or several Mean steps make the
 * dependencies wider. The handler's calculation events are forwarded to this service's events only
 * during non-report recalculations, and summaries gather every node's calculation into replicate
 * and step summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.Resources;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;
using Brimerel.MIP.Reader.ResultHandling;

namespace Brimerel.MIP.Reader.ApplicationServices
{
    public class ResultService : BaseService, IResultService
    {
        public ResultService(ISessionService sessionService, ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
            : base(log, eventPublisher, authorization)
        {
            this._sessionService = sessionService;
        }

        /// <summary>
        /// Kept for the lifetime of the service and assigned only by its constructor.
        /// </summary>
        private ISessionService _sessionService;
        /// <summary>
        /// Shared state across calls: HandleResults creates or reuses it, and
        /// StepRemoveNeedsRecalculation and PrepareSelectiveRecalculation read its ResultTree to
        /// judge dependencies. While it is null, both of those fall back to wider recalculation.
        /// </summary>
        private ResultHandler _resultHandler;

        /// <summary>
        /// Raised only while a non-report HandleResults call is inside DoCalculations, and only if
        /// the handler raises its own event at that time.
        /// </summary>
        public event EventHandler<IResultTreeNode> CalculationReady;
        public event EventHandler<IResultTree> CalculationsUpdated;

        public IResultTree GetResultForSession(Session session)
        {
            // Passes no requester, so no selective step list is built and DoCalculations gets
            // null. The existing handler is kept unless the protocol id differs, and the result is
            // null when the layout has no plates.
            return this.HandleResults(session, forceFullRecalc: false, callerIsReport: true)?.ResultTree;
        }

        public RecalculateResponse RecalculateResults(Session session, Guid requesterId = new Guid(), bool forceFullRecalc = true, bool bypassActualCalculation = false)
        {
            // With the default forceFullRecalc of true, a new handler is built on every call; a
            // selective list needs forceFullRecalc false and a non-empty requesterId.
            var resultHandler = this.HandleResults(session, requesterId, forceFullRecalc, bypassActualCalculation: bypassActualCalculation, callerIsReport: false);
            if (resultHandler == null)
            {
                // A null handler means the plate layout has no plates, so the response carries
                // only the requester and no tree.
                return new RecalculateResponse { Requester = requesterId };
            }
            return new RecalculateResponse{ ResultTree = resultHandler.ResultTree, Requester = requesterId };
        }

        public IEnumerable<Guid> GetItemsToRecalculate(Session session, Guid requesterId)
        {
            var kids = new List<Step>(); // ids of the steps that are kids of this step (i.e. mods)
            var stepIds = new List<Guid> { requesterId }; // ids of step that need to be recalculated
            // Any exception, including Single finding zero or several steps with this id, is
            // swallowed, and whatever ids were gathered so far are returned; in the worst case
            // that is just the requester.
            try
            {
                var requester = session.Protocol.Steps.Single(e => e.Id == requesterId);
                //get the mods
                session.Protocol.GetChildren(requester, kids, parentOfMods: false, traverseDownstream: true);
                // A root step pulls in every protocol and result step, while a child step pulls in
                // the root result steps plus its own downstream steps and theirs.
                if (requester.Parent == null)
                {
                    // we are a root result step here
                    stepIds.AddRange(session.Protocol.ProtocolSteps.Select(e => e.Id));
                    stepIds.AddRange(session.Protocol.ResultSteps.Select(e => e.Id));
                }
                else
                {
                    var rootResultSteps = session.Protocol.ResultSteps.Where(e => e.Parent == null);
                    stepIds.AddRange(rootResultSteps.Select(e => e.Id));       // add all others
                    // All GetChildren calls append to the same kids list, so the requester's
                    // children found above are included in the ids added below.
                    rootResultSteps.ToList().ForEach(s =>
                    {
                        session.Protocol.GetChildren(s, kids, parentOfMods: false, traverseDownstream: true);    // get DS steps
                    });
                    stepIds.AddRange(kids.Select(e => e.Id));          // add DS steps
                }
            }
            catch
            {}
            // Distinct removes the overlap, for example a root result step that is also downstream
            // of the requester.
            return stepIds.Distinct();
        }


        /// <summary>
        /// Answers whether removing a step requires a recalculation. It returns true whenever the
        /// effect can't be bounded, and false when no dependent calculation can exist.
        /// </summary>
        public bool StepRemoveNeedsRecalculation(Session session, Guid requesterId)
        {
            // get deleted step (this step may be actually deleted already in session.Protocol.Steps)
            var deletedStep = session.Protocol.Steps.SingleOrDefault(e => e.Id == requesterId);
            if (deletedStep == null)
            {
                // is there any transformed result available? 
                // We removed a mod, calculation from source result tree is enough.
                return true;
            }

            // This is checked before the handler check below, so a leaf result step returns false
            // even when no tree has been calculated yet.
            if (deletedStep.Type.IsLeafResultStepType()) return false;  // standard logic, delete all children

            // ProtocolRef result steps count as control structure, and Mean result steps count as
            // math structure; the decision below depends on which of the two are present.
            bool hasCtrlStructure = session.Protocol.ResultSteps.Any(r => r.Type == StepType.ProtocolRef);
            bool hasMathStructure = session.Protocol.ResultSteps.Count(r => r.Type == StepType.Mean) > 0;

            // Without a calculated tree the dependency check below can't run, so removal is
            // treated as needing recalculation.
            if (_resultHandler == null || _resultHandler.ResultTree == null) return true;

            if (!hasMathStructure && !hasCtrlStructure)
            {
                // Case: empty protocol or only deletion of result steps w/o DSs => no recalc
                return false;
            }
            if (hasMathStructure && !hasCtrlStructure)
            {
                // Case: deletion of result steps with possibly dependent math steps 


                #region
                // Case:  who is dependent on this step?
                var stepIds = new HashSet<Guid>();
                // The set holds the removed step plus its enabled downstream steps. Any
                // calculation reading from one of them is affected.
                stepIds.Add(requesterId);
                var deletedStepKids = new List<Step>(); // ids of the steps that are kids of this step (i.e. mods)
                session.Protocol.GetChildren(deletedStep, deletedStepKids, parentOfMods: false, traverseDownstream: true, skipDisabledSteps: true);
                deletedStepKids.ForEach(kid => stepIds.Add(kid.Id));

                // Matches a tree node whose step is a BasicCalculationStep with either data source
                // in the id set. For example, a node with DataSourceB equal to a deleted child's
                // id matches even if DataSourceA is unrelated.
                Func<ResultTreeNode, HashSet<Guid>, bool> match = (node, ids) =>
                {
                    var calcStep = node.Step as BasicCalculationStep;
                    if (calcStep == null)
                        // Do not match when step is null or when it does not implement BasicCalculationStep
                        return false;

                    // Check if math calc DSA is in deleted list
                    if (calcStep.DataSourceA != null && ids.Contains(calcStep.DataSourceA.Id))
                    {
                        return true;
                    }

                    // Check if math calc DSB is in deleted list
                    if (calcStep.DataSourceB != null && ids.Contains(calcStep.DataSourceB.Id))
                    {
                        return true;
                    }
                    return false;
                };
                // Recalculation is needed only if TraverseTree reports that some node satisfies
                // the match for these ids.
                return _resultHandler.ResultTree.TraverseTree(stepIds, match);
                #endregion
            }
            else
            {
                // Any ProtocolRef structure, with or without Mean steps, always requires
                // recalculation.
                return true;
            }
        }

        /// <summary>
        /// Collects the calculation of every tree node that has one and builds the replicate and
        /// step summaries from them. If a layout is given, it reorders the rows.
        /// </summary>
        public SummaryResponse GetSummary(Session session, IResultTree resultTree, SummaryLayout layout = null)
        {
            // Only the concrete ResultTree supports the traversal used here; any other
            // implementation, or null, yields an empty response.
            var resultTreeTyped = resultTree as ResultTree;
            if (resultTreeTyped == null) return new SummaryResponse();

            var calcs = new List<ICalculation>();
            resultTreeTyped.TraverseTree(n =>
                                                {
                                                    if (n.Calculation != null)
                                                        calcs.Add(n.Calculation);
                                                });
            var valueFormatter = new SummaryValueFormatter(this.GetApplicationSettings());
            SummaryResponse summary = new SummaryResponse(this.CreateReplicateSummary(calcs, session, valueFormatter),
                                                          this.CreateStepSummary(calcs, session, valueFormatter));

            if (layout != null)
            {
                this.DeploySummary(layout, ref summary);
            }

            return summary;
        }

        /// <summary>
        /// The summary is passed by ref, so SortSummaryRows can replace the caller's instance as
        /// well as reorder it.
        /// </summary>
        public void DeploySummary(SummaryLayout layout, ref SummaryResponse summary)
        {
            layout.SortSummaryRows(ref summary);
        }

        private IList<SummaryItem> CreateReplicateSummary(List<ICalculation> calculations, Session session, SummaryValueFormatter valueFormatter)
        {
            var result = new Dictionary<SampleGroup, SummaryItem>();
            var summaryCreator = new ReplicateSummaryCreator(valueFormatter);

            // Sample groups for which the creator returns null get no replicate entry.
            foreach (var sampleGroup in session.PlateLayout.SampleGroups)
            {
                var summaryItem = summaryCreator.CreateSummary(calculations, sampleGroup, session);
                if (summaryItem != null)
                {
                    result[sampleGroup] = summaryItem;
                }
            }

            return this.FinalizeReplicateSummary(result);
        }

        /// <summary>
        /// Names each replicate summary from the replicates resource string and returns the items
        /// sorted by that name.
        /// </summary>
        private IList<SummaryItem> FinalizeReplicateSummary(IDictionary<SampleGroup, SummaryItem> itemDict)
        {
            // The group name is appended only when there is more than one group. With groups "A"
            // and "B", the names become the resource text followed by " - A" and " - B"; a single
            // group gets the bare resource text.
            var multipleSampleGroups = itemDict.Count() > 1;
            foreach (var item in itemDict)
            {
                item.Value.Name = multipleSampleGroups ? String.Format("{0} - {1}", Platform_Domain.SummaryTabReplicates, item.Key.Name) : Platform_Domain.SummaryTabReplicates;
            }
            return itemDict.Values.OrderBy(x => x.Name).ToList();
        }

        private IList<StepSummary> CreateStepSummary(List<ICalculation> calculations, Session session, SummaryValueFormatter valueFormatter)
        {
            StepSummaryListCreator stepSummaryListCreator = new StepSummaryListCreator(valueFormatter);
            return stepSummaryListCreator.CreateStepSummaries(calculations, session);
        }

        /// <summary>
        /// Central path for every calculation. It builds a selective step list if one applies,
        /// checks for plates, creates or reuses the shared handler, then runs DoCalculations unless
        /// bypassed.
        /// </summary>
        private ResultHandler HandleResults(Session session, Guid requesterId = new Guid(), bool forceFullRecalc = true, bool callerIsReport = false, bool bypassActualCalculation = false)
        {
            List<Guid> stepsToRecalc = null;
            // A selective list is only attempted for a targeted, incremental, non-bypassed call.
            // Otherwise stepsToRecalc stays null.
            if (requesterId != default(Guid) && !forceFullRecalc && !bypassActualCalculation)
            {
                stepsToRecalc = PrepareSelectiveRecalculation(session, requesterId);
            }

            // This check runs after the selective list was prepared, so that preparation reads the
            // previous handler's tree.
            if (session.PlateLayout.Plates.Count <= 0)
            {
                return null;
            }

            // force recalculation only when not already working on tree for this protocol, otherwise we loose all DataStructures
            IList<Result> results = session.Results ?? new List<Result>();
            var refNumbers = this.GetResultReferenceNumbers(session, results); 
            // A bypass still builds a fresh handler from the current session data but skips the
            // calculation below.
            if (_resultHandler == null || forceFullRecalc || bypassActualCalculation)
            {
                _resultHandler = new ResultHandler(session.Protocol, results, session.PlateLayout, refNumbers);
            }

            // A cached handler from another protocol is never reused, even on an incremental call.
            if (session.Protocol.Id != _resultHandler.ProtocolId)
            {
                _resultHandler = new ResultHandler(session.Protocol, results, session.PlateLayout, refNumbers);
            }

            if (!bypassActualCalculation)
            {
                if (!callerIsReport)
                {
                    // Subscriptions are made for the duration of this one calculation and removed
                    // afterwards. This keeps repeated calls on a reused handler from stacking
                    // duplicate forwarders.
                    _resultHandler.CalculationReady += ResultHandler_CalculationReady;
                    _resultHandler.CalculationsUpdated += ResultHandler_CalculationsUpdated;
                }
                // stepsToRecalc is null unless PrepareSelectiveRecalculation produced a list.
                _resultHandler.DoCalculations(stepsToRecalc);
                if (!callerIsReport)
                {
                    _resultHandler.CalculationReady -= ResultHandler_CalculationReady;
                    _resultHandler.CalculationsUpdated -= ResultHandler_CalculationsUpdated;
                }
            }

            return _resultHandler;
        }

        /// <summary>
        /// Returns the requester plus the step ids to recalculate when the change can be bounded,
        /// or null when it can't.
        /// </summary>
        private List<Guid> PrepareSelectiveRecalculation(Session session, Guid requesterId)
        {
            var stepsToRecalc = new List<Guid> { requesterId };

            bool hasCtrlStructure = session.Protocol.ResultSteps.Any(r => r.Type == StepType.ProtocolRef);
            int numMeans = session.Protocol.ResultSteps.Count(r => r.Type == StepType.Mean);
            bool hasMathStructure = numMeans > 0;

            // get changed step
            var changedStep = session.Protocol.Steps.SingleOrDefault(e => e.Id == requesterId);
            // A changed step that isn't in the protocol yields null.
            if (changedStep == null)
            {
                // This scenario should not happen..
                return null;
            }

            // Only calc if parameter not calculated
            if (changedStep.Type.IsLeafResultStepType())
            {
                //  no stepsToRecalc are recalculated. only the single parameter will be calculated.
                return stepsToRecalc;
            }

            // The Mean-dependency check below needs a calculated tree, so without one no selective
            // list is built.
            if (_resultHandler == null || _resultHandler.ResultTree == null)
            {
                return null;
            }

            // With no Mean or ProtocolRef steps, the dependencies follow the step hierarchy, so
            // the changed step and its enabled downstream steps are enough.
            if (!hasMathStructure && !hasCtrlStructure)
            {
                // Case: empty protocol or only variation of result steps
                var kids = new List<Step>(); // ids of the steps that are kids of this step (i.e. mods)
                session.Protocol.GetChildren(changedStep, kids, parentOfMods: false, traverseDownstream: true, skipDisabledSteps: true);
                kids.ForEach(kid => stepsToRecalc.Add(kid.Id));
                return stepsToRecalc;
            }
            else if (hasMathStructure && !hasCtrlStructure)
            {
                // Only math steps, only one mean result step for allowed

                if (changedStep.Type == StepType.Mean && numMeans <= 1)
                {
                    // Finds a calculation step reading from a Mean or ProtocolRef step through
                    // either data source. Such a dependency crosses the step hierarchy, so a
                    // selective list would miss it.
                    Func<ResultTreeNode, Step> match = (node) =>
                    {
                        var calcStep = node.Step as BasicCalculationStep;
                        if (calcStep == null)
                            return null;

                        if (calcStep.DataSourceA != null)
                        {
                            if (calcStep.DataSourceA.Type == StepType.Mean || calcStep.DataSourceA.Type == StepType.ProtocolRef)
                            {
                                return calcStep;
                            }
                        }
                        if (calcStep.DataSourceB != null)
                        {
                            if (calcStep.DataSourceB.Type == StepType.Mean || calcStep.DataSourceB.Type == StepType.ProtocolRef)
                            {
                                return calcStep;
                            }

                        }
                        return null;
                    };

                    // The list is narrowed only when traversal finds no such calculation. The
                    // changed Mean must also be the only Mean, checked above.
                    if (_resultHandler.ResultTree.TraverseTree(match) == null)
                    {
                        var kids = new List<Step>(); // ids of the steps that are kids of this step (i.e. mods)
                        session.Protocol.GetChildren(changedStep, kids, parentOfMods: false, traverseDownstream: true, skipDisabledSteps: true);
                        kids.ForEach(kid => stepsToRecalc.Add(kid.Id));
                        return stepsToRecalc;
                    }
                }
            }

            // Reached with ProtocolRef structure present, or with math structure when the changed
            // step isn't the sole Mean or a calculation reads from a Mean or ProtocolRef.
            return null;
        }

        /// <summary>
        /// Returns the earliest and latest RelativeMeasurementTime across the results. For times 5,
        /// 20 and 12, it returns (5, 20).
        /// </summary>
        private Tuple<int, int> GetResultReferenceNumbers(Session session, IEnumerable<Result> results)
        {
            // Min and Max throw on an empty sequence, so no results gives (0, 0).
            if (results == null || !results.Any())
            {
                return new Tuple<int, int>(0, 0);
            }

            var firstRefNum = results.Min(r => r.RelativeMeasurementTime);
            var lastRefNum = results.Max(r => r.RelativeMeasurementTime);

            return new Tuple<int, int>(firstRefNum, lastRefNum);
        }

        /// <summary>
        /// Forwards the handler's event with the original sender, so subscribers see the
        /// ResultHandler as the sender, not this service.
        /// </summary>
        void ResultHandler_CalculationReady(object sender, ResultTreeNode e)
        {
            // The null check prevents a NullReferenceException when nothing is subscribed.
            if (this.CalculationReady != null)
            {
                this.CalculationReady(sender, e);
            }
        }

        void ResultHandler_CalculationsUpdated(object sender, ResultTree e)
        {
            if (this.CalculationsUpdated != null)
            {
                this.CalculationsUpdated(sender, e);
            }
        }

        /// <summary>
        /// Reads the settings held by the Repository singleton; they are used to build the summary
        /// value formatter.
        /// </summary>
        private ApplicationSettings GetApplicationSettings()
        {
            return Repository.Instance.StoredApplicationSettings;
        }
    }
}

/*
 * Contracts for the reader's result and export services. IResultService builds a session's result
 * tree and then a summary from that tree. The export providers, one per file format, turn
 * sessions, together with audit trail sessions, signatures, run log entries, the result tree and
 * the summary, into file bytes.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain.Summary;

namespace Brimerel.MIP.Reader.Domain
{
    public interface IResultService
    {
        IResultTree GetResultForSession(Session session);
        /// <summary>
        /// The layout parameter defaults to null, so callers can leave it out.
        /// </summary>
        SummaryResponse GetSummary(Session session, IResultTree resultTree, SummaryLayout layout = null);
    }

    public interface IReportingService
    {
    }

    public interface IResultTree
    {
    }

    public interface IResultTreeNode
    {
    }

    public class ReportExportUiData
    {
        public SummaryLayout SummaryLayout { get; set; }
    }

    public enum ReportExportType
    {
        Summary,
        Results,
        RunLog,
        AuditTrail
    }

    // The export providers are handed in by the caller, through its IReportingProviderCreator.

    /// <summary>Turns sessions, with their results and summary, into an export file.</summary>
    public interface ISessionExportProvider
    {
        /// <summary>
        /// Returns the whole export as a single byte array, leaving it to the caller to decide
        /// where it is written.
        /// </summary>
        byte[] GetSessionsAsByteArray(IDomainTypeCatalog catalog, List<Session> sessions, IList<AuditTrailSession> auditTrailSessions, IList<SessionSignature> signatures, ISessionService sessionService, List<ReportExportType> exportTypes, ReportExportUiData uiData, IList<ExecutionLog> executionLogs, IResultTree resultTree, SummaryResponse summary, bool isManager);
    }

    public interface IExcelProvider : ISessionExportProvider
    {
        /// <summary>
        /// Follows the try pattern: the bool reports success, and the bytes or an error message
        /// come back through the out parameters. Unlike the base export, it takes a template file
        /// name and no session service.
        /// </summary>
        bool TryGetSessionsToTemplateAsByteArray(IDomainTypeCatalog catalog, List<Session> sessions, IList<AuditTrailSession> auditTrailSessions, IList<SessionSignature> signatures, List<ReportExportType> exportTypes, ReportExportUiData uiData, IList<ExecutionLog> executionLogs, IResultTree resultTree, SummaryResponse summary, bool isManager, string templateFileName, out byte[] sessionsByteArray, out string errorMsg);
    }

    public interface IXmlProvider : ISessionExportProvider
    {
    }

    public interface IPdfProvider : ISessionExportProvider
    {
    }

    public interface ITxtProvider : ISessionExportProvider
    {
    }

    public interface IExcelVerificationProvider
    {
        bool VerifyExcelFile(List<Session> sessions, byte[] verificationFileStream);
        /// <summary>
        /// Takes the same verification bytes that VerifyExcelFile checks, along with the result
        /// tree and the export settings.
        /// </summary>
        byte[] ExportResults(List<Session> sessions, IResultTree resultTree, ReportExportUiData uiData, byte[] verificationFileStream, bool isManager);
    }
}

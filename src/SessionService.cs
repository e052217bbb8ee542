/*
 * Saves and recovers sessions for the reader application as zip archives. Each archive holds a
 * Header.xml container, a Session.xml with results and logs left out, results and run logs written
 * separately, and in the DDE edition an audit trail and signatures. SubmitSession sends already
 * loaded sessions to UpdateSessionFile and new ones to CreateSessionFile, and SessionSaveAs writes
 * a cloned copy. The write paths share one order: audit trail and signatures, then results, then
 * the session with Results and ExecutionLogs set to null for the moment, then the header, then a
 * CRC of the zip. RecoverInterruptedSessions turns leftover execution temp folders into aborted
 * sessions in a recovery folder.
 */
using C1.C1Zip;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Reader.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resources = Brimerel.MIP.Platform.Domain.Resources;

namespace Brimerel.MIP.Reader.ApplicationServices
{
	public class SessionService : Brimerel.MIP.Platform.ApplicationServices.SessionService
	{
		/// <summary>
		/// Set once in the constructor. It decides whether audit trail entries and signatures are
		/// created and written, and whether recovery uses the DDE or the RE subfolder.
		/// </summary>
		readonly bool _isDDE;
		/// <summary>
		/// Kept next to the base Authorization property and read only by the rights check in
		/// RecoverInterruptedSessions.
		/// </summary>
		IAuthorization _authorization;
		public SessionService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
			: base(log, eventPublisher, authorization)
		{
			// Reads the base class's Authorization property, which the base constructor has
			// already received, rather than the constructor argument.
			_isDDE = Authorization.ApplicationVersion == ApplicationVersion.DDE;
			_authorization = authorization;
		}

		public override ILayoutManager GetLayoutManager()
		{
			return new LayoutManager();
		}

		/// <summary>
		/// The flags choose which optional parts of the archive the path extension loads along with
		/// the session.
		/// </summary>
		public override Session GetFullSessionData(string path, bool includeResults = false, bool includeRunLog = false, bool includeAuditTrails = false, bool includeSignatures = false)
		{
			return path.GetSession(includeResults, includeRunLog, includeAuditTrails, includeSignatures);
		}

		public override RetValSessionBoolString SubmitSession(Session session, string message, AuditTrailActionType? actionType = null)
		{
			// References are fixed before the branch, so both the update and the create path
			// serialize a consistent object graph.
			FixReferences(session);
			// FileLoaded tells a session read from or already written to disk apart from a new
			// one. In both branches the event is published whether or not the save succeeded.
			if (session.State.HasFlag(SessionState.FileLoaded))
			{
				//existing session
				var retVal = UpdateSessionFile(session, message, actionType);
				EventPublisher.Publish(new SessionUpdatedEvent() { State = SessionUpdateState.Modified, Session = session });
				return retVal;
			}
			else
			{
				//new session
				var retVal = CreateSessionFile(session, message, actionType);
				EventPublisher.Publish(new SessionUpdatedEvent() { State = SessionUpdateState.Modified, Session = session });
				return retVal;
			}
		}

		/// <summary>
		/// Writes a clone of the session, with its results, to a new file. The caller's session
		/// keeps its Id and path, and the clone is returned in Session.
		/// </summary>
		public override RetValSessionBoolString SessionSaveAs(Session session, string message, string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return new RetValSessionBoolString { Success = false, Message = Resources.Platform_Domain.FileNameNullOrEmpty };

			// An existing file is never overwritten. A blank file name is reported as UnknownText.
			if (File.Exists(path))
			{
				var name = Path.GetFileName(path);
				if (string.IsNullOrWhiteSpace(name))
					name = Resources.Platform_Domain.UnknownText;
				return new RetValSessionBoolString { Success = false, Message = string.Format(Resources.Platform_Domain.FileAlreadyExists, name) };
			}

			// The rights check comes only after the path has passed validation.
			RightsAny(Activity.EditSession, Activity.CreateSession);
			// The clone gets a fresh Id, so the new file and the source file do not share a
			// session identity.
			var newSession = session.CloneWithResults();
			newSession.Id = Guid.NewGuid();
			newSession.SetLoadedPath(path);
			newSession.Name = Path.GetFileName(path);
			var user = Authorization.GetCurrentUser();

			// DDE adds two entries: a comment naming the old and new file names, with UnknownText
			// for blank ones, and a CREATE entry carrying the caller's message.
			if (_isDDE)
			{
				string old = Resources.Platform_Domain.UnknownText;
				if (!string.IsNullOrWhiteSpace(session.Name))
					old = session.Name;
				string new_ = Resources.Platform_Domain.UnknownText;
				if (!string.IsNullOrWhiteSpace(newSession.Name))
					new_ = newSession.Name;
				var auditmessage = string.Format(Resources.Platform_Domain.AuditTrailSessionSavedToNewName, old, new_);

				var tracker = SessionTracker.CreateCommentEntry(newSession, user, auditmessage, true);
				newSession.AddAuditTrailSession(tracker);

				var saveTracker = new SessionTracker(user, null, newSession, message, true);
				saveTracker.AuditTrail.ActionType = AuditTrailActionType.CREATE;
				newSession.AddAuditTrailSession(saveTracker.AuditTrail);
			}

			var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();

			C1ZipFile zipFile = null;
			// Only opening the zip is guarded here; a failure comes back as the exception message
			// with Success false.
			try
			{
				zipFile = new C1ZipFile(path);
			}
			catch (Exception e)
			{
				return new RetValSessionBoolString
				{
					Message = e.Message,
					Session = null,
					Success = false
				};
			}

			// TempFolder and OriginalLoadPath both point at the target archive.
			var container = new SessionContainer { TempFolder = path, OriginalLoadPath = path };

			// With FileLoaded set, a later SubmitSession on the returned clone goes to
			// UpdateSessionFile instead of trying to create the file again.
			newSession.State |= SessionState.FileLoaded;

			if (_isDDE)
			{
				//Store audit trails to file
				if (newSession.HasAuditTrails())
					container.AuditTrailHash = newSession.GetAuditTrail().DcSaveToZipFile(zipFile, "AuditTrail.xml", knownTypes);
				//Store signatures to file
				if (newSession.HasSignatures())
					container.SignatureHash = newSession.GetSignatureContainer().DcSaveToZipFile(zipFile, "Signatures.xml", knownTypes);
			}

			//Store results to file and remove them from Session. Stores AnalyteData and RunLogData seperately
			if (newSession.Results != null && newSession.Results.Any())
			{
				// Results and run logs are written into the zip with their bookkeeping in the
				// container. DictionariesToList then turns that bookkeeping into its serializable
				// list form.
				newSession.AddResultsAndLogs2SessionZip(zipFile, container);
				container.DictionariesToList();
			}

			//Temporarily store and remove Results and Logs
			var tmpResults = newSession.Results;
			var tmpLogs = newSession.ExecutionLogs;
			newSession.Results = null;
			newSession.ExecutionLogs = null;

			//Store Session header to file
			container.SessionHash = newSession.DcSaveToZipFile(zipFile, "Session.xml", knownTypes);
			//Restore results/logs
			newSession.Results = tmpResults;
			newSession.ExecutionLogs = tmpLogs;

			//save header file
			container.XmlSaveToZipFile(zipFile, "Header.xml", new[] { typeof(SessionContainer.IntGuidPair) });
			
			// The session is marked clean only after every entry, the header included, has been
			// written.
			newSession.IsDirty = false;

			// Records the zip checksum that UpdateSessionFile compares with CheckCrc before it
			// will rewrite this file.
			newSession.SetCrc(zipFile);

			EventPublisher.Publish(new SessionUpdatedEvent() { State = SessionUpdateState.Modified, Session = newSession });
			return new RetValSessionBoolString { Success = true, Message = string.Empty, Session = newSession };

		}

		/// <summary>
		/// Builds a fresh, unexecuted session from an existing one: new GUIDs, state New, no
		/// execution data, empty result and log lists, PLC steps removed. It is then written as a
		/// new file with a CREATE audit action.
		/// </summary>
		public override RetValSessionBoolString SessionSaveAsNew(Session session, string message, string path)
		{
			Session newSession = CloneWithNewGuids(session);
			newSession.State = SessionState.New;
			newSession.CreationTime = DateTime.UtcNow;
			newSession.ExecutedBy = null;
			newSession.ExecutionEnd = null;
			newSession.ExecutionStart = null;
			newSession.Version = string.Empty;
			newSession.Results = new List<Result>();
			newSession.ExecutionLogs = new List<ExecutionLog>();

			newSession.Protocol.RemovePLCSteps();

			var user = Authorization.GetCurrentUser();
			// The cloned user is replaced only when a current user is available.
			if (user != null)
				newSession.User = user;

			//validate instrument ref
			newSession.Instrument = Repository.Instance.FindClosestMatch(session.Instrument, Authorization.GetCurrentUser(), false);

			// CreateSessionFile reads the target through GetLoadedPath and fails if that file
			// already exists.
			newSession.Name = Path.GetFileName(path);
			newSession.SetLoadedPath(path);

			var rv = CreateSessionFile(newSession, message, AuditTrailActionType.CREATE);
			EventPublisher.Publish(new SessionUpdatedEvent() { State = SessionUpdateState.Modified, Session = newSession });
			return rv;
		}

		public override Session CloneWithNewGuids(Session session)
		{
			return session.CloneWithNewGuids();
		}

		public override void AddDefaultsToPlateLayout(PlateLayout plateLayout, PlateTemplate template)
		{
			plateLayout.CreatePlateLayoutForTemplate(template);
		}

		public override void FixReferences(Session session)
		{
			session.FixReferences();
		}

		public override bool SetResultDisable(Session session, List<Guid> resultIds, bool disabled)
		{
			return session.SetResultDisable(resultIds, disabled);
		}

		/// <summary>
		/// Returns the paths of the recovered files. The list is empty when the user may neither
		/// edit nor create sessions, or when the temp root does not exist.
		/// </summary>
		public override IEnumerable<string> RecoverInterruptedSessions()
		{
			var rv = new List<string>();
			if (!_authorization.HasRightsForAny(Activity.EditSession, Activity.CreateSession))
				return rv;

			var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// The DDE and RE editions keep their execution temp files in separate subfolders under
			// the common application data folder.
			var lastTempFilesPath = Path.Combine(programData, string.Format(@"Brimerel\MIP\ExecutionTempFiles\{0}", _isDDE ? "DDE" : "RE"));
			if (!Directory.Exists(lastTempFilesPath))
				return rv;

			var recoverPath = Path.Combine(programData, string.Format(@"Brimerel\MIP\ExecutionRecoveredFiles\{0}", _isDDE ? "DDE" : "RE"));
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(recoverPath);
			// Each subfolder is treated as one interrupted execution. It is deleted at the end of
			// the loop whether or not a session could be recovered from it.
			foreach (var dir in Directory.EnumerateDirectories(lastTempFilesPath))
			{
				var session = dir.RecoverSession(_isDDE);
				if (session != null)
				{
					//assign new session guid
					session.Id = Guid.NewGuid();

					DateTime sessionEndTime = DateTime.UtcNow; //no execution log or execution end
					// Example: a last log entry at 10:00:00.500 gives an abort time of
					// 10:00:00.501, so the abort entry comes after it. Without logs the current
					// UTC time is used.
					if (session.ExecutionLogs != null && session.ExecutionLogs.Any())
						sessionEndTime = session.ExecutionLogs.Last().EntryTime.AddMilliseconds(1); //hackish, but as we store timespan ticks as ms (ToDouble) we need "one ms" shift

					//Add Log message that session was aborted
					//close last available log which might have no closing tag
					session.AddExecutionLogEntry(new RunLogData { Severity = Severity.Error, Time = sessionEndTime, StepId = Guid.Empty, Type = MessageType.ExecutionAborted });
					session.ExecutionEnd = sessionEndTime;
					//mark terminated and finished
					session.State |= SessionState.ExecutionAborted;
					session.State |= SessionState.ExecutionFinished;

					//Save session into recovery directory
					var filename = Path.GetFileName(dir);
					var fileext = ".skax";
					if (!string.IsNullOrWhiteSpace(session.GetLoadedPath()))
					{
						filename = Path.GetFileNameWithoutExtension(session.GetLoadedPath());
						fileext = Path.GetExtension(session.GetLoadedPath());
					}
					// The result looks like "<yyyy-MM-dd_HH_mm_ss_ffff>_assay.skax". The invariant
					// culture keeps the timestamp separators the same on every machine.
					var recoverFilename = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd_HH_mm_ss_ffff}_{1}{2}", sessionEndTime, filename, fileext);
					SessionTracker tracker = null;
					if (_isDDE)
					{
						// DDE compares against the session stored at its original path. Two
						// entries are added: one with ABORT for the abort and one with ARCHIVE for
						// the move to the recovery folder.
						var oldSession = GetFullSessionData(session.GetLoadedPath());
						var user = Authorization.GetCurrentUser();
						tracker = new SessionTracker(user, oldSession, session, Resources.Platform_Domain.AuditTrailSessionRecoverdAndMarkedAborted, true);
						tracker.AuditTrail.ActionType = AuditTrailActionType.ABORT;
						session.AddAuditTrailSession(tracker.AuditTrail);
						tracker = new SessionTracker(user, oldSession, session, Resources.Platform_Domain.AuditTrailSessionSavedToRecoveredFolder, true);
						tracker.AuditTrail.ActionType = AuditTrailActionType.ARCHIVE;
						session.AddAuditTrailSession(tracker.AuditTrail);
					}
					var to = Path.Combine(recoverPath, recoverFilename);
					session.SaveSession(_isDDE, to);
					rv.Add(to);
				}

				// Clean up temp directory
				var di = new DirectoryInfo(dir);
				// Recursive delete, so the folder is removed together with its contents.
				di.Delete(true);
			}

			return rv;
		}

		protected override void SetDefaultValues(Session session)
		{
			// The default measurement order is set from the protocol rules before the base
			// defaults are applied.
			session.Protocol.MeasurementOrder = GetProtocolRules(session).GetDefaultMeasurementOrder();
			base.SetDefaultValues(session);
		}

		/// <summary>
		/// Gathers the sample Ids used by custom-formula variables and by the B0 of normalization
		/// steps. Each cast relies on the step's Type matching its class. Distinct makes a sample
		/// used by several steps appear once.
		/// </summary>
		protected override IList<Guid> GetSamplesInUse(Protocol protocol)
		{
			var cfSteps = protocol.ResultSteps.Where(s => s.Type == StepType.CustomFormula).Cast<CustomFormulaStep>().ToList();
			var normSteps = protocol.ResultSteps.Where(s => s.Type == StepType.Normalization).Cast<NormalizationStep>().ToList();
			var guids = new List<Guid>();
			cfSteps.ForEach(s => guids.AddRange(s.Variables.Where(v => v.Sample != null).Select(v => v.Sample.Id)));
			normSteps.ForEach(s =>
			{
				if (s.B0 != null && s.B0.Sample != null)
				{
					guids.Add(s.B0.Sample.Id);
				}
			});
			return guids.Distinct().ToList();
		}

		/// <summary>
		/// Same scan as GetSamplesInUse, but for replicates. For normalization steps the B0
		/// object's own Id is the replicate Id.
		/// </summary>
		protected override IList<Guid> GetReplicatesInUse(Protocol protocol)
		{
			var cfSteps = protocol.ResultSteps.Where(s => s.Type == StepType.CustomFormula).Cast<CustomFormulaStep>().ToList();
			var normSteps = protocol.ResultSteps.Where(s => s.Type == StepType.Normalization).Cast<NormalizationStep>().ToList();
			var guids = new List<Guid>();
			cfSteps.ForEach(s => guids.AddRange(s.Variables.Where(v => v.Replicate != null).Select(v => v.Replicate.Id)));
			normSteps.ForEach(s =>
			{
				if (s.B0 != null)
				{
					guids.Add(s.B0.Id);
				}
			});
			return guids.Distinct().ToList();
		}

		#region private
		/// <summary>
		/// Needs a loaded path that does not exist yet, and creates the missing parent folders.
		/// </summary>
		RetValSessionBoolString CreateSessionFile(Session session, string message = null, AuditTrailActionType? actionType = null)
		{
			RightsAny(Activity.EditSession, Activity.SaveSession, Activity.CreateSession);

			var path = session.GetLoadedPath();

			if (string.IsNullOrWhiteSpace(path))
				return new RetValSessionBoolString { Success = false, Message = Resources.Platform_Domain.FileNameNullOrEmpty };

			if (File.Exists(path))
			{
				var name = Path.GetFileName(path);
				if (string.IsNullOrWhiteSpace(name))
					name = Resources.Platform_Domain.UnknownText;
				return new RetValSessionBoolString { Success = false, Message = string.Format(Resources.Platform_Domain.FileAlreadyExists, name) };
			}

			Directory.CreateDirectory(new FileInfo(path).Directory.FullName);
			SessionTracker tracker = null;
			if (_isDDE)
			{
				var user = Authorization.GetCurrentUser();
				//File missing. Create comment entry
				if (session.State.HasFlag(SessionState.FileLoaded))
				{
					var msg = SessionTracker.CreateCommentEntry(session, user, Resources.Platform_Domain.AuditTrailSessionFileNotFound);
					session.AddAuditTrailSession(msg);
				}
				// With no previous session the tracker has nothing to compare against. When the
				// caller gives no action type, only a session that was not loaded gets CREATE.
				tracker = new SessionTracker(user, null, session, message, true);
				if (actionType.HasValue)
				{
					tracker.AuditTrail.ActionType = actionType.Value;
				}
				else //action type was not set by caller. Can only happen for SaveAs/SubmitSession - a new session will receive a Create event
				{
					if (!session.State.HasFlag(SessionState.FileLoaded))
						tracker.AuditTrail.ActionType = AuditTrailActionType.CREATE;
				}
			}

			Helpers.ReplaceDefaultGuids(session.Protocol); //check, and if necessary, replace default guid for Protocol

			// An existing CreationTime is kept, for example when a missing file is written again.
			if (session.CreationTime == default(DateTime))
				session.CreationTime = DateTime.UtcNow;

			// The tracker entry is added only when it holds records.
			if (tracker != null && tracker.HasRecords)
				session.AddAuditTrailSession(tracker.AuditTrail);

			session.State |= SessionState.FileLoaded;

			var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();

			//ensure all references are set properly
			session.FixReferences();

			C1ZipFile zipFile = new C1ZipFile(path);

			var container = new SessionContainer { TempFolder = path, OriginalLoadPath = path };

			session.State |= SessionState.FileLoaded;

			if (_isDDE)
			{
				//Store audit trails to file
				if (session.HasAuditTrails())
					container.AuditTrailHash = session.GetAuditTrail().DcSaveToZipFile(zipFile, "AuditTrail.xml", knownTypes);
				//Store signatures to file
				if (session.HasSignatures())
					container.SignatureHash = session.GetSignatureContainer().DcSaveToZipFile(zipFile, "Signatures.xml", knownTypes);
			}

			//Store results to file and remove them from Session. Stores AnalyteData and RunLogData seperately
			if (session.Results != null && session.Results.Any())
			{
				session.AddResultsAndLogs2SessionZip(zipFile, container);
				container.DictionariesToList();
			}

			//Temporarily store and remove Results and Logs
			var tmpResults = session.Results;
			var tmpLogs = session.ExecutionLogs;
			session.Results = null;
			session.ExecutionLogs = null;

			//prepare for serialization
			container.DictionariesToList();
			//Store Session header to file
			container.SessionHash = session.DcSaveToZipFile(zipFile, "Session.xml", knownTypes);

			//Restore results/logs
			session.Results = tmpResults;
			session.ExecutionLogs = tmpLogs;
			//save header file
			container.XmlSaveToZipFile(zipFile, "Header.xml", new[] { typeof(SessionContainer.IntGuidPair) });
			session.IsDirty = false;

			// Stores the checksum that the next UpdateSessionFile checks.
			session.SetCrc(zipFile);

			return new RetValSessionBoolString { Success = true, Message = string.Empty, Session = session };
		}

		/// <summary>
		/// Checks the path before a rewrite. If the file is gone but its folder exists, it falls
		/// back to CreateSessionFile; if the folder is missing, it reports that folder.
		/// </summary>
		RetValSessionBoolString UpdateSessionFile(Session session, string message, AuditTrailActionType? actionType)
		{
			var path = session.GetLoadedPath();

			if (string.IsNullOrWhiteSpace(path)) //should not happen
				return new RetValSessionBoolString { Success = false, Message = Resources.Platform_Domain.FileNameNullOrEmpty };

			if (!File.Exists(path))
			{
				//check for new session                
				var di = new FileInfo(path).Directory;
				var folder = di.FullName;
				if (!Directory.Exists(folder))
				{
					if (string.IsNullOrWhiteSpace(folder))
						folder = Resources.Platform_Domain.UnknownText;
					return new RetValSessionBoolString { Success = false, Message = string.Format(Resources.Platform_Domain.FolderDoesNotExist, folder) };
				}
				return CreateSessionFile(session, message, actionType);
			}

			try
			{
				var fi = new FileInfo(path);
				// These failures set only ErrorCode and leave Message empty. Each exception type
				// maps to its own code, and anything else maps to Unknown.
				if (fi.IsReadOnly)
					return new RetValSessionBoolString { Success = false, ErrorCode = SessionSaveError.FileIsReadOnly };
			}
			catch (FileNotFoundException) //just in case
			{
				return new RetValSessionBoolString { Success = false, ErrorCode = SessionSaveError.FileIsMissing };
			}
			catch (IOException)
			{
				return new RetValSessionBoolString { Success = false, ErrorCode = SessionSaveError.FileIsInUse };
			}
			catch (UnauthorizedAccessException)
			{
				return new RetValSessionBoolString { Success = false, ErrorCode = SessionSaveError.FileIsNotAccessible };
			}
			catch
			{
				return new RetValSessionBoolString { Success = false, ErrorCode = SessionSaveError.Unknown };
			}

			return UpdateSessionFile(session, message, actionType, path);
		}

		/// <summary>
		/// Rewrites an existing archive in place. Result and log entries already in the zip are
		/// kept. Only the header, session, disabled flags, audit trail and signatures are replaced.
		/// </summary>
		RetValSessionBoolString UpdateSessionFile(Session session, string message, AuditTrailActionType? actionType, string path)
		{
			RightsAny(Activity.EditSession, Activity.CreateSession, Activity.UnlockSession);

			var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();

			Helpers.ReplaceDefaultGuids(session.Protocol); //check, and if necessary, replace default guid for Protocol

			//ensure all references are set properly
			session.FixReferences();

			C1ZipFile zipFile = new C1ZipFile(path);

			// When the stored CRC no longer matches, the file is reported as corrupted and nothing
			// is written.
			if (!session.CheckCrc(zipFile))
			{
				var name = Path.GetFileName(path);
				if (string.IsNullOrWhiteSpace(name))
					name = Resources.Platform_Domain.UnknownText;
				return new RetValSessionBoolString { Success = false, Message = string.Format(Resources.Platform_Domain.FileCorrupted, name), ErrorCode = SessionSaveError.FileIsCorrupted };
			}

			var container = zipFile.DeserializeSessionContainer();
			container.OriginalLoadPath = path;
			SessionTracker tracker = null;
			if (_isDDE)
			{
				// The stored Session.xml is read before the entries are removed, so the tracker
				// can compare the previous state with the current one.
				var orgSession = SerializationMethods.DcGetFromZipFile<Session>(zipFile, "Session.xml", knownTypes, container.SessionHash);
				tracker = new SessionTracker(Authorization.GetCurrentUser(), orgSession, session, message, true);
				if (actionType.HasValue)
					tracker.AuditTrail.ActionType = actionType.Value;
			}

			//Remove Header, Session, Disabled, AuditTrail, and Signature entries from zipfile
			zipFile.Entries.Remove(new[] { "Header.xml", "Session.xml", "Disableds.data", "AuditTrail.xml", "Signatures.xml" });

			//check for disabled results
			if (session.Results != null && session.Results.Any())
			{
				// The disabled state is saved as a list of result indexes. For example, results 3
				// and 7 disabled store [3, 7]. When no result is disabled, no Disableds.data entry
				// is written.
				var disabledIndexes = new List<ulong>();
				foreach (var result in session.Results)
				{
					if (result != null)
					{
						if (result.Disabled)
							disabledIndexes.Add(result.ResultIndex);
					}
				}
				if (disabledIndexes.Any())
				{
					container.DisabledHash = disabledIndexes.DcSaveToZipFile(zipFile, "Disableds.data");
				}
			}

			if (_isDDE)
			{
				// This save's tracker entry is added before AuditTrail.xml is written, so the file
				// includes it.
				if (tracker != null)
					session.AddAuditTrailSession(tracker.AuditTrail);
				//Store audit trails to file
				if (session.HasAuditTrails())
					container.AuditTrailHash = session.GetAuditTrail().DcSaveToZipFile(zipFile, "AuditTrail.xml", knownTypes);
				//Store signatures to file
				if (session.HasSignatures())
					container.SignatureHash = session.GetSignatureContainer().DcSaveToZipFile(zipFile, "Signatures.xml", knownTypes);
			}

			//Temporarily store and remove Results and Logs
			var tmpResults = session.Results;
			var tmpLogs = session.ExecutionLogs;
			session.Results = null;
			session.ExecutionLogs = null;

			//prepare for serialization
			container.DictionariesToList();
			//Store Session header to file
			container.SessionHash = session.DcSaveToZipFile(zipFile, "Session.xml", knownTypes);

			//Restore results/logs
			session.Results = tmpResults;
			session.ExecutionLogs = tmpLogs;

			//save header file
			container.XmlSaveToZipFile(zipFile, "Header.xml", new[] { typeof(SessionContainer.IntGuidPair) });
			
			session.IsDirty = false;

			// A new checksum is recorded, so the next update accepts this version of the file.
			session.SetCrc(zipFile);

			return new RetValSessionBoolString { Success = true, Message = string.Empty, Session = session };
		}
		#endregion
	}
}

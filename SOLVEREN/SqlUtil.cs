/*
 * Reads SharePoint content and configuration databases directly with SQL to count, list and stream
 * documents and to describe the farm's structure. The listing methods turn a URL into a root web,
 * walk its subwebs with a recursive query, and push FileMetadataSql objects into a BlockingQueue
 * row by row. After a SqlException they retry, and the retry skips forward past the last file
 * already enqueued. Document bytes come from a setup file on disk when the flags allow it and
 * otherwise through the SharePoint object model. Every query runs inside a TransactionWithLog and
 * takes the shared static timeout, and the two listing methods also honour the static pause
 * switch.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SOLVEREN
{
	/// <summary>
	/// All members are static, so SqlCommandTimeout and PauseExecution are shared by every caller
	/// and thread in the process. A new timeout applies to commands set up after the change. A
	/// pause takes effect at the next CheckForPause of any running listing loop.
	/// </summary>
	internal static class SqlUtil
	{
		/// <summary>
		/// Wraps a SqlTransaction so that its start and end show up in the debug log under one
		/// number. The constructor is private, so instances come only from InitTransaction. The
		/// implicit conversion lets the wrapper be passed to SqlCommand constructors. Nothing here
		/// commits, so each transaction simply ends on Dispose, and callers use it only around
		/// SELECT statements.
		/// </summary>
		internal class TransactionWithLog : IDisposable
		{
			private SqlTransaction transaction;

			/// <summary>
			/// A random number that only labels the opening and closing log lines of one
			/// transaction; nothing else reads it.
			/// </summary>
			private int _id = new Random().Next();

			private TransactionWithLog()
			{
			}

			/// <summary>
			/// Logs the opening with the caller's member name, which CallerMemberName fills in
			/// unless the caller passes its own string, then begins a transaction on a connection
			/// that must already be open. ReadUncommitted is the default and is what the counting
			/// and listing methods use; the other methods ask for ReadCommitted.
			/// </summary>
			public static TransactionWithLog InitTransaction(SqlConnection contentDBConnection, IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted, [CallerMemberName] string caller = "")
			{
				TransactionWithLog transactionWithLog = new TransactionWithLog();
				Logger.LogDbgToFile($"Opening transaction {transactionWithLog._id} in {caller}");
				transactionWithLog.transaction = contentDBConnection.BeginTransaction(isolationLevel);
				return transactionWithLog;
			}

			/// <summary>
			/// This conversion lets a TransactionWithLog go straight into a SqlCommand constructor,
			/// which expects a SqlTransaction.
			/// </summary>
			public static implicit operator SqlTransaction(TransactionWithLog twl)
			{
				return twl.transaction;
			}

			public void Dispose()
			{
				// The inner transaction is disposed before the log line is written, so the closing
				// line appears only once the transaction has ended.
				transaction.Dispose();
				Logger.LogDbgToFile($"Closing transaction {_id}");
			}
		}

		/// <summary>
		/// Command timeout in seconds, the unit SqlCommand.CommandTimeout uses; 600 gives each
		/// query ten minutes.
		/// </summary>
		private static int sqlCommandTimeout = 600;

		private static bool pauseExecution = false;

		/// <summary>
		/// No range check is made: the value goes straight to CommandTimeout, where 0 means no
		/// limit and a negative value throws when it is assigned.
		/// </summary>
		public static int SqlCommandTimeout
		{
			get
			{
				return sqlCommandTimeout;
			}
			set
			{
				sqlCommandTimeout = value;
			}
		}

		public static bool PauseExecution
		{
			get
			{
				return pauseExecution;
			}
			set
			{
				pauseExecution = value;
			}
		}

		/// <summary>
		/// Counts the current AllDocs rows of Type 0 whose DocFlags lack bit 0x800, in the web
		/// addressed by rootUrl and in all webs below it. When modifiedSince is given, only rows
		/// modified at or after it are counted. The first query turns the URL into a web id, and
		/// the second counts over a recursive walk down ParentWebId links. A SqlException is logged
		/// and the method returns 0. A URL that matches no web raises InvalidTargetException, which
		/// the SqlException handler does not catch.
		/// </summary>
		public static int GetWebFileCount(string rootUrl, DateTime? modifiedSince = null)
		{
			// dirName and leafName identify the AllDocs row with Type = 2 that the first query
			// uses to find the web id.
			ParseURL(rootUrl, out var dirName, out var leafName);
			int result = 0;
			Guid webId = Guid.Empty;
			using (SPSite site = new SPSite(rootUrl))
			{
				using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(site));
				try
				{
					sqlConnection.Open();
					using TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection);
					// The inner SELECT TOP 1 picks the WebId of the matching AllDocs row. The
					// outer query returns that id only if the web's own AllWebs row also has
					// DeleteTransactionId = 0x.
					using (SqlCommand sqlCommand = new SqlCommand("SELECT Id\r\n                                        FROM AllWebs\r\n                                        WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                          AND DeleteTransactionId = 0x", sqlConnection, transaction))
					{
						sqlCommand.CommandTimeout = SqlCommandTimeout;
						sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = site.ID;
						sqlCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = dirName;
						sqlCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = leafName;
						using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
						int idOrdinal = sqlDataReader.GetOrdinal("Id");
						// Only the first non-null Id matters; break stops reading as soon as one
						// is found.
						while (sqlDataReader.Read())
						{
							if (!sqlDataReader.IsDBNull(idOrdinal))
							{
								webId = sqlDataReader.GetGuid(idOrdinal);
								break;
							}
						}
						// webId still holds its initial value when no row supplied an Id, so the
						// URL matched no web and there is nothing to count.
						if (webId == Guid.Empty)
						{
							throw new InvalidTargetException(rootUrl);
						}
					}
					// The recursive CTE seeds wbs with @WebId and then adds each AllWebs row of
					// the same site whose ParentWebId is already in wbs, so descendants at any
					// depth are included. Example: web R with child C and grandchild G yields wbs
					// = {R, C, G}, and documents in all three are counted. The two query texts
					// differ only in the TimeLastModified filter.
					using (SqlCommand countCommand = new SqlCommand(modifiedSince.HasValue ? "WITH wbs(Id) AS\r\n                                         (SELECT @WebId AS Id\r\n                                         UNION ALL\r\n                                         SELECT w.Id\r\n                                         FROM AllWebs AS w, wbs\r\n                                         WHERE w.SiteId = @SiteId\r\n                                           AND wbs.Id = w.ParentWebId\r\n                                       AND w.DeleteTransactionId = 0x)\r\n                                       SELECT COUNT(*) cnt\r\n                                       FROM wbs\r\n                                       INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND (ad.DocFlags & 0x800) = 0 AND ad.TimeLastModified >= @ModifiedSince" : "WITH wbs(Id) AS\r\n                                         (SELECT @WebId AS Id\r\n                                         UNION ALL\r\n                                         SELECT w.Id\r\n                                         FROM AllWebs AS w, wbs\r\n                                         WHERE w.SiteId = @SiteId\r\n                                           AND wbs.Id = w.ParentWebId\r\n                                       AND w.DeleteTransactionId = 0x)\r\n                                       SELECT COUNT(*) cnt\r\n                                       FROM wbs\r\n                                       INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND (ad.DocFlags & 0x800) = 0", sqlConnection, transaction))
					{
						countCommand.CommandTimeout = SqlCommandTimeout;
						countCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = site.ID;
						countCommand.Parameters.Add("@WebId", SqlDbType.UniqueIdentifier).Value = webId;
						// Only the filtered query text refers to @ModifiedSince, so the parameter
						// is added only when that text was chosen.
						if (modifiedSince.HasValue)
						{
							countCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;
						}
						using SqlDataReader countReader = ExecuteCommand(countCommand);
						int cntOrdinal = countReader.GetOrdinal("cnt");
						while (countReader.Read())
						{
							// COUNT(*) yields a single row; its value becomes the result, and the
							// loop stops after it.
							result = (countReader.IsDBNull(cntOrdinal) ? 0 : countReader.GetInt32(cntOrdinal));
							break;
						}
					}
				}
				catch (SqlException ex)
				{
					// The failure is logged against rootUrl. The method then returns result, which
					// is still 0 unless the count row had already been read.
					Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
				}
			}
			return result;
		}

		/// <summary>
		/// Streams every current AllDocs row of Type 0 below the web at rootUrl into fileQueue as
		/// FileMetadataSql objects, in DirName, LeafName order, optionally limited to rows modified
		/// at or after modifiedSince. Unlike GetWebFileCount, this query keeps rows that have
		/// DocFlags bit 0x800, so the two numbers can differ. After a SqlException the read runs
		/// again, using lastEnqueuedId and retryState to skip files already handed over. At most
		/// three passes run before the exception is rethrown.
		/// </summary>
		public static void GetWebFilesList(string rootUrl, BlockingQueue<FileMetadataSql> fileQueue, DateTime? modifiedSince = null)
		{
			ParseURL(rootUrl, out var dirName, out var leafName);
			using (SPSite site = new SPSite(rootUrl))
			{
				// The URL prefix is taken as in GetWebFilesAndVersionsList, so a host-named site
				// collection keeps its own host.
				string urlPrefix = (site.HostHeaderIsSiteName ? (site.PrimaryUri.Scheme + "://" + site.PrimaryUri.Authority + "/") : site.WebApplication.GetResponseUri(SPUrlZone.Default).ToString());
				// The content database id goes into each FileMetadataSql; LoadFileVersions later
				// builds its connection from file.dbId.
				Guid dbId = site.ContentDatabase.Id;
				// Declared outside the loop so that a retry pass still knows the last file handed
				// over before the failure.
				Guid lastEnqueuedId = Guid.Empty;
				bool retry = false;
				// 0 is the first pass. 1 means a retry that skips rows until it reaches
				// lastEnqueuedId. 2 means that id has been found and enqueuing has resumed. 3 means
				// no further retry is allowed.
				int retryState = 0;
				do
				{
					// Each pass starts out as the last one; only the catch below or an unfinished
					// resume sets retry again. The using declarations inside the loop body end
					// with each pass, so a pass left through continue still disposes its
					// connection before the next pass opens one.
					retry = false;
					using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(site));
					try
					{
						sqlConnection.Open();
						// The web lookup is folded into the anchor of the CTE, so a URL that
						// matches no web yields no rows and the method returns quietly instead of
						// throwing. ModifiedBy prefers SetupPathUser and otherwise takes the login
						// of the editor recorded in AllUserData for the same document and
						// UIVersion. The ORDER BY makes the row order repeatable across passes,
						// which the resume logic depends on.
						using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadUncommitted, "GetWebFilesList"))
						{
							using SqlCommand sqlCommand = new SqlCommand(modifiedSince.HasValue ? "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, ad.UIVersion, ad.InternalVersion, ad.Size, ad.DocFlags, ad.TimeLastModified, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND ad.TimeLastModified >= @ModifiedSince\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.id = ud.tp_DocId AND ad.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName" : "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, ad.UIVersion, ad.InternalVersion, ad.Size, ad.DocFlags, ad.TimeLastModified, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.id = ud.tp_DocId AND ad.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName", sqlConnection, transaction);
							sqlCommand.CommandTimeout = SqlCommandTimeout;
							sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = site.ID;
							sqlCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = dirName;
							sqlCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = leafName;
							if (modifiedSince.HasValue)
							{
								sqlCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;
							}
							using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
							// Ordinals are looked up once per pass, so the row loop can read
							// columns by index.
							int idOrdinal = sqlDataReader.GetOrdinal("Id");
							int dirNameOrdinal = sqlDataReader.GetOrdinal("DirName");
							int leafNameOrdinal = sqlDataReader.GetOrdinal("LeafName");
							int uiVersionOrdinal = sqlDataReader.GetOrdinal("UIVersion");
							int internalVersionOrdinal = sqlDataReader.GetOrdinal("InternalVersion");
							int sizeOrdinal = sqlDataReader.GetOrdinal("Size");
							int docFlagsOrdinal = sqlDataReader.GetOrdinal("DocFlags");
							int timeLastModifiedOrdinal = sqlDataReader.GetOrdinal("TimeLastModified");
							int setupPathVersionOrdinal = sqlDataReader.GetOrdinal("SetupPathVersion");
							int setupPathOrdinal = sqlDataReader.GetOrdinal("SetupPath");
							int modifiedByOrdinal = sqlDataReader.GetOrdinal("ModifiedBy");
							while (sqlDataReader.Read())
							{
								// On a resume pass, rows are skipped up to and including the one
								// whose id equals lastEnqueuedId. Enqueuing starts again with the
								// next row. If nothing had been enqueued yet, the state goes
								// straight to 3 and every row is emitted.
								if (retryState == 1)
								{
									if (lastEnqueuedId == Guid.Empty)
									{
										retryState = 3;
									}
									else
									{
										if (lastEnqueuedId == sqlDataReader.GetGuid(idOrdinal))
										{
											retryState = 2;
										}
										continue;
									}
								}
								// Each NULL column falls back to a fixed default: an empty string,
								// 0, or DateTime.Now for the time. urlPrefix is put in front of
								// DirName to form the folder path; for example, a prefix ending in
								// a slash followed by DirName sites/a/Docs gives that prefix plus
								// sites/a/Docs.
								FileMetadataSql fileMetadataSql = new FileMetadataSql(sqlDataReader.GetGuid(idOrdinal), dbId, urlPrefix + (sqlDataReader.IsDBNull(dirNameOrdinal) ? string.Empty : sqlDataReader.GetString(dirNameOrdinal)), sqlDataReader.IsDBNull(leafNameOrdinal) ? string.Empty : sqlDataReader.GetString(leafNameOrdinal), sqlDataReader.IsDBNull(uiVersionOrdinal) ? 0 : sqlDataReader.GetInt32(uiVersionOrdinal), sqlDataReader.IsDBNull(internalVersionOrdinal) ? 0 : sqlDataReader.GetInt32(internalVersionOrdinal), sqlDataReader.IsDBNull(sizeOrdinal) ? 0 : sqlDataReader.GetInt32(sizeOrdinal), sqlDataReader.IsDBNull(docFlagsOrdinal) ? 0 : sqlDataReader.GetInt32(docFlagsOrdinal), sqlDataReader.IsDBNull(timeLastModifiedOrdinal) ? DateTime.Now : sqlDataReader.GetDateTime(timeLastModifiedOrdinal), sqlDataReader.IsDBNull(setupPathVersionOrdinal) ? ((byte)0) : sqlDataReader.GetByte(setupPathVersionOrdinal), sqlDataReader.IsDBNull(setupPathOrdinal) ? string.Empty : sqlDataReader.GetString(setupPathOrdinal), sqlDataReader.IsDBNull(modifiedByOrdinal) ? string.Empty : sqlDataReader.GetString(modifiedByOrdinal));
								Logger.LogDbgToFile("File from DB to enq: " + fileMetadataSql.name);
								// Anything Enqueue throws that is not a SqlException leaves the
								// method at once, with no retry.
								fileQueue.Enqueue(fileMetadataSql);
								// The last id handed to the queue, so that a later retry knows where
								// to resume.
								lastEnqueuedId = fileMetadataSql.Id;
								// While paused, the reader, transaction and connection all stay
								// open until PauseExecution turns false.
								CheckForPause();
							}
						}
						// The resume pass ended without ever finding lastEnqueuedId, for example
						// because that file was deleted in between. The method then re-reads
						// everything from the start once more, with no further retry, so earlier
						// files are enqueued again.
						if (retryState == 1)
						{
							retryState = 3;
							retry = true;
						}
					}
					catch (SqlException ex)
					{
						Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
						// Only a failure on the first pass (0 becomes 1) or after a resume (2
						// becomes 3) leads to another pass. A failure while still skipping (state
						// 1) or on the last pass (state 3) is rethrown after logging. A pass in
						// state 3 skips nothing, so it enqueues every row from the first one
						// again.
						if (retryState == 0 || retryState == 2)
						{
							retry = true;
							retryState++;
							// continue inside a do-while jumps to the while (retry) test, so the
							// loop runs again with the incremented state.
							continue;
						}
						throw;
					}
				}
				while (retry);
			}
		}

		/// <summary>
		/// Works like GetWebFilesList, but each enqueued FileMetadataSql also carries a list of its
		/// non-current versions, built from the same result set. Every current document row is
		/// joined with the union of its AllDocs and AllDocVersions rows. The rows are sorted by
		/// DirName, LeafName and UIVersion so that each file's rows arrive together. The same retry
		/// scheme applies, with the last enqueued file's current-version row as the resume point. A
		/// QueueCompleteException cancels the command and is rethrown without a retry.
		/// </summary>
		public static void GetWebFilesAndVersionsList(string rootUrl, BlockingQueue<FileMetadataSql> fileQueue, DateTime? modifiedSince = null)
		{
			ParseURL(rootUrl, out var dirName, out var leafName);
			using (SPSite site = new SPSite(rootUrl))
			{
				Logger.LogDbgToFile("Crawler site " + site.Url);
				// A host-named site collection keeps its own scheme and authority; a path-based
				// one uses the web application's default-zone response URI. The prefix is placed
				// in front of every DirName.
				string urlPrefix = (site.HostHeaderIsSiteName ? (site.PrimaryUri.Scheme + "://" + site.PrimaryUri.Authority + "/") : site.WebApplication.GetResponseUri(SPUrlZone.Default).ToString());
				Guid dbId = site.ContentDatabase.Id;
				Guid lastEnqueuedId = Guid.Empty;
				bool retry = false;
				int retryState = 0;
				do
				{
					retry = false;
					using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(site));
					try
					{
						sqlConnection.Open();
						// In the AllDocVersions half of the union, IsCurrentVersion is forced to
						// 0, so only an AllDocs row can mark a file's current version. That flag
						// decides below whether a row completes a file or adds a version.
						// TimeLastModified from AllDocs is renamed TimeCreated so that both halves
						// share one column, and ModifiedBy is matched on each version's own
						// UIVersion.
						using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadUncommitted, "GetWebFilesAndVersionsList"))
						{
							using SqlCommand sqlCommand = new SqlCommand(modifiedSince.HasValue ? "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, v.UIVersion, v.InternalVersion, v.IsCurrentVersion, v.Size, v.DocFlags, v.TimeCreated, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND ad.TimeLastModified >= @ModifiedSince\r\n                                    INNER JOIN (SELECT Id, UIVersion, InternalVersion, IsCurrentVersion, TimeLastModified AS TimeCreated, DocFlags, Size\r\n                                      FROM AllDocs\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT Id, UIVersion, InternalVersion, CAST(0 AS BIT), TimeCreated, DocFlags, Size\r\n                                      FROM AllDocVersions\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x) v ON ad.Id = v.Id\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON v.id = ud.tp_DocId AND v.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName, v.UIVersion" : "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, v.UIVersion, v.InternalVersion, v.IsCurrentVersion, v.Size, v.DocFlags, v.TimeCreated, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND DeleteTransactionId = 0x AND Type = 0\r\n                                    INNER JOIN (SELECT Id, UIVersion, InternalVersion, IsCurrentVersion, TimeLastModified AS TimeCreated, DocFlags, Size\r\n                                      FROM AllDocs\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT Id, UIVersion, InternalVersion, CAST(0 AS BIT), TimeCreated, DocFlags, Size\r\n                                      FROM AllDocVersions\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x) v ON ad.Id = v.Id\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON v.id = ud.tp_DocId AND v.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName, v.UIVersion", sqlConnection, transaction);
							sqlCommand.CommandTimeout = SqlCommandTimeout;
							sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = site.ID;
							sqlCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = dirName;
							sqlCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = leafName;
							if (modifiedSince.HasValue)
							{
								sqlCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;
							}
							using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
							int idOrdinal = sqlDataReader.GetOrdinal("Id");
							int dirNameOrdinal = sqlDataReader.GetOrdinal("DirName");
							int leafNameOrdinal = sqlDataReader.GetOrdinal("LeafName");
							int uiVersionOrdinal = sqlDataReader.GetOrdinal("UIVersion");
							int internalVersionOrdinal = sqlDataReader.GetOrdinal("InternalVersion");
							int isCurrentVersionOrdinal = sqlDataReader.GetOrdinal("IsCurrentVersion");
							int sizeOrdinal = sqlDataReader.GetOrdinal("Size");
							int docFlagsOrdinal = sqlDataReader.GetOrdinal("DocFlags");
							int timeCreatedOrdinal = sqlDataReader.GetOrdinal("TimeCreated");
							int setupPathVersionOrdinal = sqlDataReader.GetOrdinal("SetupPathVersion");
							int setupPathOrdinal = sqlDataReader.GetOrdinal("SetupPath");
							int modifiedByOrdinal = sqlDataReader.GetOrdinal("ModifiedBy");
							// These hold the file whose rows are being read and are replaced
							// whenever the Id changes, so they live across iterations of the row
							// loop only.
							FileMetadataSql fileMetadataSql = null;
							List<FileVersionMetadataSql> versions = null;
							Logger.LogDbgToFile("File prod versions evaluation:");
							// Version lines logged inside the loop are indented one level under
							// this heading.
							Logger.ShiftIndentation(1);
							while (sqlDataReader.Read())
							{
								// As in GetWebFilesList, if nothing was enqueued yet the state
								// becomes 3 and the current row is processed normally.
								if (retryState == 1)
								{
									if (lastEnqueuedId == Guid.Empty)
									{
										retryState = 3;
									}
									else
									{
										// On a resume pass, rows belonging to other files are
										// skipped until the last enqueued file's rows appear.
										if (!(lastEnqueuedId == sqlDataReader.GetGuid(idOrdinal)))
										{
											continue;
										}
										// Inside that file, historical rows are skipped as well.
										// Its current-version row, the one that triggered the
										// earlier enqueue, switches the state to 2 and is itself
										// skipped, so the file is not sent twice.
										if (!(!sqlDataReader.IsDBNull(isCurrentVersionOrdinal) && sqlDataReader.GetBoolean(isCurrentVersionOrdinal)))
										{
											continue;
										}
										retryState = 2;
										continue;
									}
								}
								// A new Id starts a new file and a fresh version list. Example:
								// rows (A, v1, not current), (A, v2, not current), (A, v3,
								// current), (B, v1, current) give A with two versions, enqueued at
								// its third row, and B with none.
								if (fileMetadataSql == null || fileMetadataSql.Id != sqlDataReader.GetGuid(idOrdinal))
								{
									fileMetadataSql = new FileMetadataSql(sqlDataReader.GetGuid(idOrdinal));
									versions = new List<FileVersionMetadataSql>();
								}
								// The current-version row fills the file's own fields and hands
								// the file to the queue, together with the versions collected so
								// far for that Id.
								if (!sqlDataReader.IsDBNull(isCurrentVersionOrdinal) && sqlDataReader.GetBoolean(isCurrentVersionOrdinal))
								{
									fileMetadataSql.FillData(dbId, urlPrefix + (sqlDataReader.IsDBNull(dirNameOrdinal) ? string.Empty : sqlDataReader.GetString(dirNameOrdinal)), sqlDataReader.IsDBNull(leafNameOrdinal) ? string.Empty : sqlDataReader.GetString(leafNameOrdinal), sqlDataReader.IsDBNull(uiVersionOrdinal) ? 0 : sqlDataReader.GetInt32(uiVersionOrdinal), sqlDataReader.IsDBNull(internalVersionOrdinal) ? 0 : sqlDataReader.GetInt32(internalVersionOrdinal), sqlDataReader.IsDBNull(sizeOrdinal) ? 1 : sqlDataReader.GetInt32(sizeOrdinal), sqlDataReader.IsDBNull(docFlagsOrdinal) ? 0 : sqlDataReader.GetInt32(docFlagsOrdinal), sqlDataReader.IsDBNull(timeCreatedOrdinal) ? DateTime.Now : sqlDataReader.GetDateTime(timeCreatedOrdinal), sqlDataReader.IsDBNull(setupPathVersionOrdinal) ? ((byte)0) : sqlDataReader.GetByte(setupPathVersionOrdinal), sqlDataReader.IsDBNull(setupPathOrdinal) ? string.Empty : sqlDataReader.GetString(setupPathOrdinal), sqlDataReader.IsDBNull(modifiedByOrdinal) ? string.Empty : sqlDataReader.GetString(modifiedByOrdinal));
									fileMetadataSql.Versions = versions;
									try
									{
										Logger.LogDbgToFile("File from DB to enq: " + fileMetadataSql.name + ((versions != null) ? string.Format(", versions: {0}", versions.Count) : ""));
										fileQueue.Enqueue(fileMetadataSql);
									}
									catch (QueueCompleteException)
									{
										// Cancelling first asks the server to stop sending rows,
										// so closing the reader does not have to read through the
										// rest of the result. The exception then leaves the
										// method, because it is not a SqlException.
										sqlCommand.Cancel();
										sqlDataReader.Close();
										throw;
									}
									// Recorded only after a successful enqueue, so a retry resumes
									// after the last file the queue actually accepted.
									lastEnqueuedId = fileMetadataSql.Id;
									CheckForPause();
								}
								else
								{
									// A non-current row becomes a version of the file being
									// assembled. NULL columns fall back to 0, to DateTime.Now, or
									// to the file's modifiedBy value.
									versions.Add(new FileVersionMetadataSql(fileMetadataSql, sqlDataReader.IsDBNull(uiVersionOrdinal) ? 0 : sqlDataReader.GetInt32(uiVersionOrdinal), sqlDataReader.IsDBNull(internalVersionOrdinal) ? 0 : sqlDataReader.GetInt32(internalVersionOrdinal), sqlDataReader.IsDBNull(timeCreatedOrdinal) ? DateTime.Now : sqlDataReader.GetDateTime(timeCreatedOrdinal), sqlDataReader.IsDBNull(docFlagsOrdinal) ? 0 : sqlDataReader.GetInt32(docFlagsOrdinal), sqlDataReader.IsDBNull(sizeOrdinal) ? 0 : sqlDataReader.GetInt32(sizeOrdinal), sqlDataReader.IsDBNull(modifiedByOrdinal) ? fileMetadataSql.modifiedBy : sqlDataReader.GetString(modifiedByOrdinal)));
									Logger.LogDbgToFile("version: " + versions[versions.Count - 1].VersionLabel());
								}
							}
							Logger.ShiftIndentation(-1);
						}
						// A resume pass that ended without finding its file re-reads everything
						// once more in state 3, as in GetWebFilesList.
						if (retryState == 1)
						{
							retryState = 3;
							retry = true;
						}
					}
					catch (SqlException ex)
					{
						Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
						// Only states 0 and 2 lead to another pass; continue jumps straight to the
						// while (retry) test.
						if (retryState == 0 || retryState == 2)
						{
							retry = true;
							retryState++;
							continue;
						}
						throw;
					}
				}
				while (retry);
			}
		}

		public static int LoadFileVersions(FileMetadataSql file)
		{
			List<FileVersionMetadataSql> versions = new List<FileVersionMetadataSql>();
			// file.Versions is assigned before any database access, so it is set even when the
			// later read fails.
			file.Versions = versions;
			// The connection string comes from the content database id stored on the file, so no
			// SPSite is opened here.
			using (SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(file.dbId)))
			{
				try
				{
					sqlConnection.Open();
					using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadCommitted, "LoadFileVersions"))
					{
						using SqlCommand sqlCommand = new SqlCommand("SELECT v.UIVersion, v.InternalVersion, v.TimeCreated, v.DocFlags, v.Size, ud.CreatedBy\r\n                                    FROM\r\n                                      (SELECT Id, UIVersion, InternalVersion, TimeLastModified AS TimeCreated, DocFlags, Size\r\n                                      FROM AllDocs\r\n                                      WHERE Id = @FileId\r\n                                        AND IsCurrentVersion = 0\r\n                                      UNION ALL\r\n                                      SELECT Id, UIVersion, InternalVersion, TimeCreated, DocFlags, Size\r\n                                      FROM AllDocVersions\r\n                                      WHERE Id = @FileId) v\r\n                                    LEFT OUTER JOIN\r\n                                      (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login as CreatedBy\r\n                                      FROM AllUserData aud,\r\n                                        UserInfo ui\r\n                                      WHERE aud.tp_SiteId = ui.tp_SiteID AND aud.tp_Editor = ui.tp_id) ud\r\n                                      ON v.id = ud.tp_DocId AND v.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY v.UIVersion ASC", sqlConnection, transaction);
						sqlCommand.CommandTimeout = SqlCommandTimeout;
						sqlCommand.Parameters.Add("@FileId", SqlDbType.UniqueIdentifier).Value = file.Id;
						using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
						int uiVersionOrdinal = sqlDataReader.GetOrdinal("UIVersion");
						int internalVersionOrdinal = sqlDataReader.GetOrdinal("InternalVersion");
						int timeCreatedOrdinal = sqlDataReader.GetOrdinal("TimeCreated");
						int docFlagsOrdinal = sqlDataReader.GetOrdinal("DocFlags");
						int sizeOrdinal = sqlDataReader.GetOrdinal("Size");
						int createdByOrdinal = sqlDataReader.GetOrdinal("CreatedBy");
						while (sqlDataReader.Read())
						{
							// A NULL CreatedBy falls back to file.modifiedBy; NULL numbers become
							// 0, and a NULL time becomes DateTime.Now.
							versions.Add(new FileVersionMetadataSql(file, sqlDataReader.IsDBNull(uiVersionOrdinal) ? 0 : sqlDataReader.GetInt32(uiVersionOrdinal), sqlDataReader.IsDBNull(internalVersionOrdinal) ? 0 : sqlDataReader.GetInt32(internalVersionOrdinal), sqlDataReader.IsDBNull(timeCreatedOrdinal) ? DateTime.Now : sqlDataReader.GetDateTime(timeCreatedOrdinal), sqlDataReader.IsDBNull(docFlagsOrdinal) ? 0 : sqlDataReader.GetInt32(docFlagsOrdinal), sqlDataReader.IsDBNull(sizeOrdinal) ? 0 : sqlDataReader.GetInt32(sizeOrdinal), sqlDataReader.IsDBNull(createdByOrdinal) ? file.modifiedBy : sqlDataReader.GetString(createdByOrdinal)));
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "SQL: Unable to load file versions. File: " + file.path + "/" + file.name, ex);
					throw;
				}
			}
			return versions.Count;
		}

		/// <summary>
		/// Writes a document's bytes to outStream and returns the stream's Length afterwards. When
		/// DocFlags bit 0x40 is clear, the method first looks for the file on disk under TEMPLATE
		/// plus setupPath for its setupPathVersion and copies it in 4096-byte chunks. When the bit
		/// is set, or no such file exists, GetFileContentBySP reads it through the SharePoint
		/// object model. The version argument matters only on that object-model path.
		/// </summary>
		public static long GetFileContent(CSharedTempStream outStream, FileMetadataSql file, FileVersionMetadataSql version = null)
		{
			byte[] buffer = new byte[4096];
			int bytesRead = 0;
			try
			{
				if ((file.flags & 0x40) == 0L)
				{
					// GetValidSetupPath returns an empty string when no candidate exists.
					// File.Exists then returns false, so that case falls through to the object
					// model.
					string validSetupPath = GetValidSetupPath("TEMPLATE\\" + file.setupPath, file.setupPathVersion);
					if (File.Exists(validSetupPath))
					{
						using FileStream fileStream = File.OpenRead(validSetupPath);
						while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							outStream.Write(buffer, 0, bytesRead);
						}
					}
					else
					{
						GetFileContentBySP(outStream, file, version);
					}
					// This line is logged after either inner branch, including the one that used
					// the object model.
					Logger.LogDbgToFile(file.name + " content loaded from sql");
				}
				else
				{
					GetFileContentBySP(outStream, file, version);
				}
			}
			catch (SPException)
			{
				// An SPException is rethrown untouched, so an object-model failure gets no second
				// attempt through the fallback below.
				throw;
			}
			catch (Exception ex)
			{
				Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, FileMetadataToStr(file, version), ex);
				// If some bytes were already written, falling back would add a second copy after
				// the partial data, so the exception is rethrown instead. With an empty stream,
				// the object model gets one more try.
				if (outStream.Length > 0)
				{
					throw;
				}
				GetFileContentBySP(outStream, file, version);
			}
			return outStream.Length;
		}

		private static SqlDataReader ExecuteCommand(SqlCommand contentDBCommand, CommandBehavior commandBehavior = CommandBehavior.Default)
		{
			if (Logger.maxVerbosity == Logger.Verbosity.debug)
			{
				string parameters = "";
				foreach (SqlParameter parameter in contentDBCommand.Parameters)
				{
					if (parameters.Length > 0)
					{
						parameters += ", ";
					}
					parameters += $"{parameter.ParameterName}:{parameter.SqlValue}";
				}
				Logger.LogDbgToFile("Command params: " + parameters);
			}
			return contentDBCommand.ExecuteReader(commandBehavior);
		}

		/// <summary>
		/// Copies content through the object model. When version is null, it opens the current file
		/// with SkipVirusScan; otherwise it opens that version's stream. Copying stops when Read
		/// returns 0.
		/// </summary>
		private static void GetFileContentBySP(CSharedTempStream outStream, FileMetadataSql file, FileVersionMetadataSql version = null)
		{
			byte[] buffer = new byte[4096];
			int bytesRead = 0;
			using Stream stream = ((version == null) ? file.GetSPFile().OpenBinaryStream(SPOpenBinaryOptions.SkipVirusScan) : version.GetSPFileVersion().OpenBinaryStream());
			while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				outStream.Write(buffer, 0, bytesRead);
			}
		}

		/// <summary>
		/// Collects distinct accounts with tp_DomainGroup = 0 that are web members, across every
		/// content database of every web application in the local farm. An account is kept only if
		/// its SystemUserID is new and, when it has a Sid, that Sid is new too. Returns null when
		/// no local farm is available or when any step fails, so a caller never gets a partial
		/// list.
		/// </summary>
		public static List<AccountProps> GetShpUsers()
		{
			if (SPFarm.Local == null)
			{
				return null;
			}
			List<AccountProps> accounts = new List<AccountProps>();
			HashSet<string> systemUserIds = new HashSet<string>();
			HashSet<string> sids = new HashSet<string>();
			try
			{
				SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
				foreach (SPWebService webService in webServices)
				{
					foreach (SPWebApplication webApplication in webService.WebApplications)
					{
						foreach (SPContentDatabase contentDatabase in webApplication.ContentDatabases)
						{
							using SqlConnection sqlConnection = new SqlConnection(contentDatabase.DatabaseConnectionString);
							// Each content database gets its own connection, transaction and
							// reader, all disposed at the end of that loop iteration.
							sqlConnection.Open();
							using TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadCommitted, "GetShpUsers");
							using SqlCommand sqlCommand = new SqlCommand("SELECT distinct u.tp_SystemID systemId, u.tp_Login login\r\n                                    FROM AllSites s,\r\n                                      AllWebs w,\r\n                                      WebMembers m,\r\n                                      UserInfo u\r\n                                    WHERE s.Id = w.SiteId\r\n                                      AND w.Id = m.WebId\r\n                                      AND s.Id = u.tp_SiteID\r\n                                      AND m.UserId = u.tp_ID\r\n                                      AND s.Deleted = 0\r\n                                      AND w.DeleteTransactionId = 0x\r\n                                      AND u.tp_DomainGroup = 0", sqlConnection, transaction);
							sqlCommand.CommandTimeout = SqlCommandTimeout;
							using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
							int systemIdOrdinal = sqlDataReader.GetOrdinal("systemId");
							int loginOrdinal = sqlDataReader.GetOrdinal("login");
							while (sqlDataReader.Read())
							{
								// Rows missing either column are skipped.
								if (!sqlDataReader.IsDBNull(systemIdOrdinal) && !sqlDataReader.IsDBNull(loginOrdinal))
								{
									// The raw tp_SystemID bytes are passed to AccountProps along
									// with the login.
									SqlBinary sqlBinary = sqlDataReader.GetSqlBinary(systemIdOrdinal);
									AccountProps accountProps = new AccountProps(sqlDataReader.GetString(loginOrdinal), sqlBinary.Value);
									// The order of these checks matters: the SystemUserID is
									// recorded even when the Sid check then rejects the account.
									// Example: rows (S1, sid X) and (S2, sid X) keep only S1. A
									// later row (S2, sid Y) is then also dropped, because S2 is
									// already recorded.
									if (systemUserIds.Add(accountProps.SystemUserID) && (string.IsNullOrEmpty(accountProps.Sid) || sids.Add(accountProps.Sid)))
									{
										accounts.Add(accountProps);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "User counting failed", ex);
				return null;
			}
			return accounts;
		}

		/// <summary>
		/// Walks web services, web applications, site collections and webs. With displayOnly it
		/// prints each item to the console; otherwise it writes one binary record per item to the
		/// returned MemoryStream. Either way it counts the site collections and webs it processes.
		/// Site collections come from SiteMap in the configuration database, and webs come from
		/// AllWebs in each site's content database. A failing content database is logged and
		/// skipped. A configuration database failure is logged and ends the walk.
		/// </summary>
		public static MemoryStream GetWebStructure(bool displayOnly, out uint processedSites, out uint processedWebs)
		{
			processedSites = 0u;
			processedWebs = 0u;
			if (SPFarm.Local == null)
			{
				throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
			}
			MemoryStream memoryStream = new MemoryStream(4096);
			// Encoding.Unicode makes every name and URL UTF-16. Disposing the writer at the end of
			// this block also closes memoryStream, so the caller gets a closed stream whose bytes
			// can still be read through ToArray.
			using (BinaryWriter bw = new BinaryWriter(memoryStream, Encoding.Unicode))
			{
				SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
				using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetConfigDBConnectionString());
				try
				{
					sqlConnection.Open();
					using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadCommitted, "GetWebStructure"))
					{
						using SqlCommand sqlCommand = new SqlCommand("SELECT Id, DatabaseId, Path, HostHeaderIsSiteName, Pairing FROM SiteMap WHERE ApplicationId = @AppId AND DeleteTransactionId = 0x ORDER BY Path", sqlConnection, transaction);
						// One SiteMap command, ordered by Path, is reused for every web
						// application, with its @AppId replaced for each one below.
						sqlCommand.CommandTimeout = SqlCommandTimeout;
						foreach (SPWebService webService in webServices)
						{
							if (displayOnly)
							{
								Console.Out.WriteLine("Web service: {0}, {1}, {2}", webService.TypeName, webService.Name, webService.DisplayName);
							}
							SPWebApplicationCollection webApplications = webService.WebApplications;
							if (displayOnly)
							{
								Console.Out.WriteLine("Web application count: {0}", webApplications.Count);
							}
							foreach (SPWebApplication webApplication in webApplications)
							{
								if (displayOnly)
								{
									Console.Out.WriteLine("Web App: {0}, {1}, {2}, {3}", webApplication.Name, webApplication.Status.ToString(), webApplication.OfficialFileName, webApplication.OfficialFileUrl);
								}
								else
								{
									// Level 0 record: the web application's id and display name,
									// with no URL.
									WriteStructureEntry(bw, 0u, webApplication.Id, webApplication.DisplayName, null);
								}
								// Path-based site and web URLs are built on this default-zone
								// response URI.
								string webAppUrl = webApplication.GetResponseUri(SPUrlZone.Default).ToString();
								// Removes the previous application's @AppId before the new one is
								// added to the reused command.
								sqlCommand.Parameters.Clear();
								sqlCommand.Parameters.Add("@AppId", SqlDbType.UniqueIdentifier).Value = webApplication.Id;
								using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
								int idOrdinal = sqlDataReader.GetOrdinal("Id");
								int databaseIdOrdinal = sqlDataReader.GetOrdinal("DatabaseId");
								int pathOrdinal = sqlDataReader.GetOrdinal("Path");
								int hostHeaderIsSiteNameOrdinal = sqlDataReader.GetOrdinal("HostHeaderIsSiteName");
								int pairingOrdinal = sqlDataReader.GetOrdinal("Pairing");
								while (sqlDataReader.Read())
								{
									bool hostHeaderIsSiteName = sqlDataReader.GetBoolean(hostHeaderIsSiteNameOrdinal);
									// A host-named site takes its URL from Path alone, with http
									// when Pairing is 2 and https otherwise. A path-based site
									// appends Path to the web application URL after trimming the
									// trailing slash from both. For example, a web application URL
									// ending in / and Path /sites/hr/ give that URL without its
									// slash, followed by /sites/hr.
									string siteUrl = (hostHeaderIsSiteName ? (((sqlDataReader.GetByte(pairingOrdinal) == 2) ? Uri.UriSchemeHttp : Uri.UriSchemeHttps) + "://" + sqlDataReader.GetString(pathOrdinal).TrimEnd('/')) : (webAppUrl.TrimEnd('/') + sqlDataReader.GetString(pathOrdinal).TrimEnd('/')));
									// siteUri supplies the scheme and authority for host-named web
									// URLs below. A URL it cannot parse throws UriFormatException,
									// which none of the SqlException handlers here catch.
									Uri siteUri = new Uri(siteUrl);
									if (displayOnly)
									{
										Console.Out.WriteLine("  Site: [{0}]", siteUrl);
									}
									else
									{
										// Level 1 record: the site collection id and URL, with no
										// name.
										WriteStructureEntry(bw, 1u, sqlDataReader.GetGuid(idOrdinal), null, siteUrl);
									}
									// The site is counted before its webs are read, so a site
									// whose content database fails is still counted.
									processedSites++;
									using SqlConnection contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(webApplication, sqlDataReader.GetGuid(databaseIdOrdinal)));
									try
									{
										contentDBConnection.Open();
										using TransactionWithLog contentDBTransaction = TransactionWithLog.InitTransaction(contentDBConnection, IsolationLevel.ReadCommitted, "GetWebStructure");
										using SqlCommand websCommand = new SqlCommand("SELECT Id, Title, FullUrl FROM AllWebs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x ORDER BY FullUrl", contentDBConnection, contentDBTransaction);
										websCommand.CommandTimeout = SqlCommandTimeout;
										websCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = sqlDataReader.GetGuid(idOrdinal);
										using SqlDataReader websReader = ExecuteCommand(websCommand);
										int webIdOrdinal = websReader.GetOrdinal("Id");
										int titleOrdinal = websReader.GetOrdinal("Title");
										int fullUrlOrdinal = websReader.GetOrdinal("FullUrl");
										while (websReader.Read())
										{
											// Webs with a NULL id, title or FullUrl are skipped
											// and not counted.
											if (!websReader.IsDBNull(webIdOrdinal) && !websReader.IsDBNull(titleOrdinal) && !websReader.IsDBNull(fullUrlOrdinal))
											{
												// For a host-named site, the URL is the site URL's
												// scheme and authority, a slash, then FullUrl. For a
												// path-based site, it is the untrimmed web
												// application URL followed by FullUrl. Either result
												// loses any trailing slash.
												string webUrl = (hostHeaderIsSiteName ? (siteUri.Scheme + "://" + siteUri.Authority + "/" + websReader.GetString(fullUrlOrdinal)).TrimEnd('/') : (webAppUrl + websReader.GetString(fullUrlOrdinal)).TrimEnd('/'));
												if (displayOnly)
												{
													Console.Out.WriteLine("    Web: {0}, [{1}]", websReader.GetString(titleOrdinal), webUrl);
												}
												else
												{
													// Level 2 record: the web's id, title and URL.
													WriteStructureEntry(bw, 2u, websReader.GetGuid(webIdOrdinal), websReader.GetString(titleOrdinal), webUrl);
												}
												processedWebs++;
											}
										}
									}
									catch (SqlException ex)
									{
										if (displayOnly)
										{
											Console.Out.WriteLine("    ERROR (Exception: " + ex.Message + ")");
										}
										// The error is logged and the loop moves on to the next
										// site collection.
										Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure for Site: " + siteUrl, ex);
									}
								}
							}
						}
					}
				}
				catch (SqlException ex)
				{
					if (displayOnly)
					{
						Console.Out.WriteLine("    ERROR (Exception: " + ex.Message + ")");
					}
					// The walk ends here, but the method still returns the stream with the records
					// written before the failure.
					Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure", ex);
				}
			}
			return memoryStream;
		}

		/// <summary>
		/// Writes one record: level and siteFlags as 4-byte unsigned integers, then the name and
		/// the URL. Each string is written as UTF-16 characters without a length prefix and ended
		/// by one '\0' character. Null and empty strings both become a lone terminator. Example:
		/// level 2, name Team, and an empty URL give 4 + 4 + 8 + 2 + 2 = 20 bytes. Every call here
		/// leaves siteFlags at 0.
		/// </summary>
		private static void WriteStructureEntry(BinaryWriter bw, uint level, Guid id, string name, string url, uint siteFlags = 0u)
		{
			bw.Write(level);
			bw.Write(siteFlags);
			if (!string.IsNullOrEmpty(name))
			{
				bw.Write(name.ToCharArray());
			}
			bw.Write('\0');
			if (!string.IsNullOrEmpty(url))
			{
				bw.Write(url.ToCharArray());
			}
			bw.Write('\0');
		}

		/// <summary>
		/// Splits a URL's path at its last slash into the parent folder (dirName, without a leading
		/// slash) and the last segment (leafName), both URL-decoded. Example: an AbsolutePath of
		/// /sites/a/sub gives dirName sites/a and leafName sub. A root URL gives two empty strings.
		/// </summary>
		private static void ParseURL(string url, out string dirName, out string leafName)
		{
			// Trimming trailing slashes first makes a URL that ends in / yield its last real
			// segment instead of an empty leafName.
			Uri uri = new Uri(url.TrimEnd('/'));
			int lastSlash = uri.AbsolutePath.LastIndexOf('/');
			leafName = ((lastSlash >= 0) ? uri.AbsolutePath.Substring(lastSlash + 1) : uri.AbsolutePath);
			// Decoding turns escapes such as %20 back into characters, so names are compared in
			// decoded form.
			leafName = SPHttpUtility.UrlPathDecode(leafName, strict: false);
			dirName = ((lastSlash >= 0) ? uri.AbsolutePath.Substring(0, lastSlash).TrimStart('/') : string.Empty);
			dirName = SPHttpUtility.UrlPathDecode(dirName, strict: false);
		}

		/// <summary>
		/// Polls once a second and blocks the calling thread for as long as PauseExecution is true.
		/// </summary>
		private static void CheckForPause()
		{
			while (PauseExecution)
			{
				System.Threading.Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Builds the log text for a file, adding the version's label, flags, time and UIVersion
		/// when a version is given.
		/// </summary>
		public static string FileMetadataToStr(FileMetadataSql file, FileVersionMetadataSql version = null)
		{
			return $"FILE; path: {file.path}, name: {file.name}, flags: {file.flags}, modifiedBy: {file.modifiedBy}, timeLastModified: {file.timeLastModified}, uiVersion: {file.uiVersion}" + ((version == null) ? string.Empty : $", Version: {version.VersionLabel()}, flags: {version.flags}, timeCreated: {version.timeCreated}, uiVersion: {version.uiVersion}");
		}

		/// <summary>
		/// Counts web applications through the object model, and counts site collections as the
		/// SiteMap rows with DeleteTransactionId = 0x across all applications. If the SQL step
		/// fails, siteCollectionsCnt stays 0 and the error is only logged. A missing local farm
		/// throws instead.
		/// </summary>
		public static void GetWebStructureStats(out int webAppsCnt, out int siteCollectionsCnt)
		{
			webAppsCnt = 0;
			siteCollectionsCnt = 0;
			if (SPFarm.Local == null)
			{
				throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
			}
			SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
			foreach (SPWebService webService in webServices)
			{
				SPWebApplicationCollection webApplications = webService.WebApplications;
				webAppsCnt += webApplications.Count;
			}
			using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetConfigDBConnectionString());
			try
			{
				sqlConnection.Open();
				using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadCommitted, "GetWebStructureStats"))
				{
					using SqlCommand sqlCommand = new SqlCommand("SELECT COUNT(*) FROM SiteMap WHERE DeleteTransactionId = 0x", sqlConnection, transaction);
					sqlCommand.CommandTimeout = SqlCommandTimeout;
					// COUNT(*) comes back as an int, which the cast relies on. This call bypasses
					// ExecuteCommand, so nothing is logged for it.
					siteCollectionsCnt = (int)sqlCommand.ExecuteScalar();
				}
			}
			catch (SqlException ex)
			{
				Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure", ex);
			}
		}

		/// <summary>
		/// Translates a stored setup path version into the number passed to
		/// GetVersionedGenericSetupPath: 2 becomes 60, 3 becomes 12, 4 becomes 14, and any other
		/// value passes through unchanged.
		/// </summary>
		private static byte GetSetupPathNumberFromVersion(byte setupPathVersion)
		{
			switch (setupPathVersion)
			{
			case 2:
				return 60;
			case 3:
				return 12;
			case 4:
				return 14;
			default:
				return setupPathVersion;
			}
		}

		/// <summary>
		/// Returns the first existing path, trying the mapped version first and then the fixed
		/// numbers 14, 12 and 60, or an empty string if none exists. Example: setupPathVersion 5 is
		/// passed through unchanged, so the order tried is 5, 14, 12, 60.
		/// </summary>
		private static string GetValidSetupPath(string setupPath, byte setupPathVersion)
		{
			// SPUtility builds the full path of the relative setupPath under the setup folder for
			// the given number.
			string path = SPUtility.GetVersionedGenericSetupPath(setupPath, GetSetupPathNumberFromVersion(setupPathVersion));
			if (File.Exists(path))
			{
				return path;
			}
			path = SPUtility.GetVersionedGenericSetupPath(setupPath, 14);
			if (File.Exists(path))
			{
				return path;
			}
			path = SPUtility.GetVersionedGenericSetupPath(setupPath, 12);
			if (File.Exists(path))
			{
				return path;
			}
			path = SPUtility.GetVersionedGenericSetupPath(setupPath, 60);
			if (File.Exists(path))
			{
				return path;
			}
			return string.Empty;
		}
	}
}

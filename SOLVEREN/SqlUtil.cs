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
	internal static class SqlUtil
	{
		/// <summary>
		/// Wraps a SqlTransaction so that opening and closing can be paired in the debug log. _id
		/// is random and only labels the log lines; it is not guaranteed to be unique.
		/// </summary>
		internal class TransactionWithLog : IDisposable
		{
			private SqlTransaction transaction;

			private int _id = new Random().Next();

			private TransactionWithLog()
			{
			}

			/// <summary>
			/// The default isolation is ReadUncommitted, so queries opened through this overload
			/// can read rows from transactions that are not yet committed.
			/// </summary>
			public static TransactionWithLog InitTransaction(SqlConnection contentDBConnection, IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted, [CallerMemberName] string caller = "")
			{
				TransactionWithLog transactionWithLog = new TransactionWithLog();
				Logger.LogDbgToFile($"Opening transaction {transactionWithLog._id} in {caller}");
				transactionWithLog.transaction = contentDBConnection.BeginTransaction(isolationLevel);
				return transactionWithLog;
			}

			/// <summary>
			/// Lets the wrapper be passed directly wherever SqlCommand expects a SqlTransaction.
			/// </summary>
			public static implicit operator SqlTransaction(TransactionWithLog twl)
			{
				return twl.transaction;
			}

			/// <summary>
			/// The transaction is never committed. Disposing it rolls back, which is harmless here
			/// because every use only reads.
			/// </summary>
			public void Dispose()
			{
				transaction.Dispose();
				Logger.LogDbgToFile($"Closing transaction {_id}");
			}
		}

		private static int sqlCommandTimeout = 600;

		private static bool pauseExecution = false;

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
		/// Counts current, non-deleted documents (Type 0, DocFlags bit 0x800 clear) in the web that
		/// holds the folder named by rootUrl and in all of its descendant webs. A SqlException is
		/// logged and the count stays 0. An unknown folder throws InvalidTargetException instead.
		/// </summary>
		public static int GetWebFileCount(string rootUrl, DateTime? modifiedSince = null)
		{
			ParseURL(rootUrl, out var dirName, out var leafName);
			int result = 0;
			Guid empty = Guid.Empty;
			using (SPSite sPSite = new SPSite(rootUrl))
			{
				using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(sPSite));
				try
				{
					sqlConnection.Open();
					using TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection);
					// Finds the web that owns the folder row (Type 2) matching DirName and
					// LeafName within this site collection.
					using (SqlCommand sqlCommand = new SqlCommand("SELECT Id\r\n                                        FROM AllWebs\r\n                                        WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                          AND DeleteTransactionId = 0x", sqlConnection, transaction))
					{
						sqlCommand.CommandTimeout = SqlCommandTimeout;
						sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = sPSite.ID;
						sqlCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = dirName;
						sqlCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = leafName;
						using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
						int ordinal = sqlDataReader.GetOrdinal("Id");
						while (sqlDataReader.Read())
						{
							if (!sqlDataReader.IsDBNull(ordinal))
							{
								empty = sqlDataReader.GetGuid(ordinal);
								break;
							}
						}
						// No matching live folder or web was found, so the target is rejected
						// rather than counted as 0.
						if (empty == Guid.Empty)
						{
							throw new InvalidTargetException(rootUrl);
						}
					}
					// The recursive CTE starts at the found web and walks down through ParentWebId
					// to every non-deleted child web.
					using (SqlCommand sqlCommand2 = new SqlCommand(modifiedSince.HasValue ? "WITH wbs(Id) AS\r\n                                         (SELECT @WebId AS Id\r\n                                         UNION ALL\r\n                                         SELECT w.Id\r\n                                         FROM AllWebs AS w, wbs\r\n                                         WHERE w.SiteId = @SiteId\r\n                                           AND wbs.Id = w.ParentWebId\r\n                                       AND w.DeleteTransactionId = 0x)\r\n                                       SELECT COUNT(*) cnt\r\n                                       FROM wbs\r\n                                       INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND (ad.DocFlags & 0x800) = 0 AND ad.TimeLastModified >= @ModifiedSince" : "WITH wbs(Id) AS\r\n                                         (SELECT @WebId AS Id\r\n                                         UNION ALL\r\n                                         SELECT w.Id\r\n                                         FROM AllWebs AS w, wbs\r\n                                         WHERE w.SiteId = @SiteId\r\n                                           AND wbs.Id = w.ParentWebId\r\n                                       AND w.DeleteTransactionId = 0x)\r\n                                       SELECT COUNT(*) cnt\r\n                                       FROM wbs\r\n                                       INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND (ad.DocFlags & 0x800) = 0", sqlConnection, transaction))
					{
						sqlCommand2.CommandTimeout = SqlCommandTimeout;
						sqlCommand2.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = sPSite.ID;
						sqlCommand2.Parameters.Add("@WebId", SqlDbType.UniqueIdentifier).Value = empty;
						if (modifiedSince.HasValue)
						{
							sqlCommand2.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;
						}
						using SqlDataReader sqlDataReader2 = ExecuteCommand(sqlCommand2);
						int ordinal2 = sqlDataReader2.GetOrdinal("cnt");
						while (sqlDataReader2.Read())
						{
							// Only the single COUNT row is read. A NULL count maps to 0.
							result = (sqlDataReader2.IsDBNull(ordinal2) ? 0 : sqlDataReader2.GetInt32(ordinal2));
							break;
						}
					}
				}
				catch (SqlException ex)
				{
					Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
				}
			}
			return result;
		}

		/// <summary>
		/// Streams the current version of every file under the folder named by rootUrl, including
		/// all child webs, into fileQueue in DirName, LeafName order. The queue can see a file more
		/// than once, because a retry after a failure may re-read rows that were already enqueued.
		/// </summary>
		public static void GetWebFilesList(string rootUrl, BlockingQueue<FileMetadataSql> fileQueue, DateTime? modifiedSince = null)
		{
			ParseURL(rootUrl, out var dirName, out var leafName);
			using (SPSite sPSite = new SPSite(rootUrl))
			{
				// The URL prefix is taken as in GetWebFilesAndVersionsList, so a host-named site
				// collection keeps its own host.
				string responseUri = (sPSite.HostHeaderIsSiteName ? (sPSite.PrimaryUri.Scheme + "://" + sPSite.PrimaryUri.Authority + "/") : sPSite.WebApplication.GetResponseUri((SPUrlZone)0).ToString());
				Guid id = sPSite.ContentDatabase.Id;
				Guid b = Guid.Empty;
				bool flag = false;
				// num is the retry state. 0 is the first pass. 1 means a retry that skips rows
				// until it reaches the last enqueued id held in b. 2 means that id has been found
				// and enqueuing has resumed. 3 means no further retry is allowed.
				int num = 0;
				do
				{
					flag = false;
					using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(sPSite));
					try
					{
						sqlConnection.Open();
						using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadUncommitted, "GetWebFilesList"))
						{
							using SqlCommand sqlCommand = new SqlCommand(modifiedSince.HasValue ? "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, ad.UIVersion, ad.InternalVersion, ad.Size, ad.DocFlags, ad.TimeLastModified, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND ad.TimeLastModified >= @ModifiedSince\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.id = ud.tp_DocId AND ad.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName" : "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, ad.UIVersion, ad.InternalVersion, ad.Size, ad.DocFlags, ad.TimeLastModified, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.id = ud.tp_DocId AND ad.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName", sqlConnection, transaction);
							sqlCommand.CommandTimeout = SqlCommandTimeout;
							sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = sPSite.ID;
							sqlCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = dirName;
							sqlCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = leafName;
							if (modifiedSince.HasValue)
							{
								sqlCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;
							}
							using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
							int ordinal = sqlDataReader.GetOrdinal("Id");
							int ordinal2 = sqlDataReader.GetOrdinal("DirName");
							int ordinal3 = sqlDataReader.GetOrdinal("LeafName");
							int ordinal4 = sqlDataReader.GetOrdinal("UIVersion");
							int ordinal5 = sqlDataReader.GetOrdinal("InternalVersion");
							int ordinal6 = sqlDataReader.GetOrdinal("Size");
							int ordinal7 = sqlDataReader.GetOrdinal("DocFlags");
							int ordinal8 = sqlDataReader.GetOrdinal("TimeLastModified");
							int ordinal9 = sqlDataReader.GetOrdinal("SetupPathVersion");
							int ordinal10 = sqlDataReader.GetOrdinal("SetupPath");
							int ordinal11 = sqlDataReader.GetOrdinal("ModifiedBy");
							while (sqlDataReader.Read())
							{
								// On a resume pass, rows are skipped up to and including the one
								// whose id equals b. Enqueuing starts again with the next row. If
								// nothing had been enqueued yet (b is empty), the state goes
								// straight to 3 and every row is emitted.
								if (num == 1)
								{
									if (b == Guid.Empty)
									{
										num = 3;
									}
									else
									{
										if (b == sqlDataReader.GetGuid(ordinal))
										{
											num = 2;
										}
										// The matching row itself is skipped because it was
										// already enqueued before the failure.
										continue;
									}
								}
								FileMetadataSql fileMetadataSql = new FileMetadataSql(sqlDataReader.GetGuid(ordinal), id, responseUri + (sqlDataReader.IsDBNull(ordinal2) ? string.Empty : sqlDataReader.GetString(ordinal2)), sqlDataReader.IsDBNull(ordinal3) ? string.Empty : sqlDataReader.GetString(ordinal3), sqlDataReader.IsDBNull(ordinal4) ? 0 : sqlDataReader.GetInt32(ordinal4), sqlDataReader.IsDBNull(ordinal5) ? 0 : sqlDataReader.GetInt32(ordinal5), sqlDataReader.IsDBNull(ordinal6) ? 0 : sqlDataReader.GetInt32(ordinal6), sqlDataReader.IsDBNull(ordinal7) ? 0 : sqlDataReader.GetInt32(ordinal7), sqlDataReader.IsDBNull(ordinal8) ? DateTime.Now : sqlDataReader.GetDateTime(ordinal8), sqlDataReader.IsDBNull(ordinal9) ? ((byte)0) : sqlDataReader.GetByte(ordinal9), sqlDataReader.IsDBNull(ordinal10) ? string.Empty : sqlDataReader.GetString(ordinal10), sqlDataReader.IsDBNull(ordinal11) ? string.Empty : sqlDataReader.GetString(ordinal11));
								Logger.LogDbgToFile("File from DB to enq: " + fileMetadataSql.name);
								fileQueue.Enqueue(fileMetadataSql);
								// b records the last id handed to the queue, so that a later retry
								// knows where to resume.
								b = fileMetadataSql.Id;
								CheckForPause();
							}
						}
						// The resume pass ended without ever finding b, for example because that
						// file was deleted in between. The method then re-reads everything from
						// the start once more, with no further retry, so earlier files are
						// enqueued again.
						if (num == 1)
						{
							num = 3;
							flag = true;
						}
					}
					catch (SqlException ex)
					{
						Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
						// Only the first failure (state 0) and a failure after a successful resume
						// (state 2) trigger another pass. A failure while still skipping (state 1)
						// or in state 3 is rethrown to the caller.
						if (num == 0 || num == 2)
						{
							flag = true;
							num++;
							// continue inside a do-while jumps to the while (flag) test, so the
							// loop runs again with the incremented state.
							continue;
						}
						throw;
					}
				}
				while (flag);
			}
		}

		/// <summary>
		/// Like GetWebFilesList, but each queued file also carries its version history. Rows come
		/// from the current AllDocs row joined to a union of every AllDocs and AllDocVersions row
		/// with the same id. They are ordered by DirName, LeafName and UIVersion, so all rows of
		/// one file arrive together.
		/// </summary>
		public static void GetWebFilesAndVersionsList(string rootUrl, BlockingQueue<FileMetadataSql> fileQueue, DateTime? modifiedSince = null)
		{
			ParseURL(rootUrl, out var dirName, out var leafName);
			using (SPSite sPSite = new SPSite(rootUrl))
			{
				Logger.LogDbgToFile("Crawler site " + sPSite.Url);
				// For host-named site collections, the URL prefix is the scheme and authority of
				// the site's primary URI. Otherwise it is the default-zone response URI of the web
				// application.
				string text = (sPSite.HostHeaderIsSiteName ? (sPSite.PrimaryUri.Scheme + "://" + sPSite.PrimaryUri.Authority + "/") : sPSite.WebApplication.GetResponseUri((SPUrlZone)0).ToString());
				Guid id = sPSite.ContentDatabase.Id;
				Guid empty = Guid.Empty;
				bool flag = false;
				int num = 0;
				do
				{
					flag = false;
					using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(sPSite));
					try
					{
						sqlConnection.Open();
						using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadUncommitted, "GetWebFilesAndVersionsList"))
						{
							using SqlCommand sqlCommand = new SqlCommand(modifiedSince.HasValue ? "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, v.UIVersion, v.InternalVersion, v.IsCurrentVersion, v.Size, v.DocFlags, v.TimeCreated, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND ad.TimeLastModified >= @ModifiedSince\r\n                                    INNER JOIN (SELECT Id, UIVersion, InternalVersion, IsCurrentVersion, TimeLastModified AS TimeCreated, DocFlags, Size\r\n                                      FROM AllDocs\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT Id, UIVersion, InternalVersion, CAST(0 AS BIT), TimeCreated, DocFlags, Size\r\n                                      FROM AllDocVersions\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x) v ON ad.Id = v.Id\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON v.id = ud.tp_DocId AND v.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName, v.UIVersion" : "WITH wbs(Id) AS\r\n                                      (SELECT Id\r\n                                      FROM AllWebs\r\n                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT w.Id\r\n                                      FROM AllWebs AS w, wbs\r\n                                      WHERE w.SiteId = @SiteId\r\n                                        AND wbs.Id = w.ParentWebId\r\n                                        AND w.DeleteTransactionId = 0x)\r\n                                    SELECT ad.Id, ad.DirName, ad.LeafName, v.UIVersion, v.InternalVersion, v.IsCurrentVersion, v.Size, v.DocFlags, v.TimeCreated, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy\r\n                                    FROM wbs\r\n                                    INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND DeleteTransactionId = 0x AND Type = 0\r\n                                    INNER JOIN (SELECT Id, UIVersion, InternalVersion, IsCurrentVersion, TimeLastModified AS TimeCreated, DocFlags, Size\r\n                                      FROM AllDocs\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x\r\n                                      UNION ALL\r\n                                      SELECT Id, UIVersion, InternalVersion, CAST(0 AS BIT), TimeCreated, DocFlags, Size\r\n                                      FROM AllDocVersions\r\n                                      WHERE SiteId = @SiteId\r\n                                        AND DeleteTransactionId = 0x) v ON ad.Id = v.Id\r\n                                    LEFT OUTER JOIN (SELECT aud.tp_DocId, aud.tp_UIVersion, ui.tp_Login\r\n                                      FROM AllUserData aud, UserInfo ui\r\n                                      WHERE aud.tp_SiteId = @SiteId\r\n                                        AND aud.tp_SiteId = ui.tp_SiteID\r\n                                        AND aud.tp_Editor = ui.tp_id) ud ON v.id = ud.tp_DocId AND v.UIVersion = ud.tp_UIVersion\r\n                                    ORDER BY ad.DirName, ad.LeafName, v.UIVersion", sqlConnection, transaction);
							sqlCommand.CommandTimeout = SqlCommandTimeout;
							sqlCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = sPSite.ID;
							sqlCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = dirName;
							sqlCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = leafName;
							if (modifiedSince.HasValue)
							{
								sqlCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;
							}
							using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
							int ordinal = sqlDataReader.GetOrdinal("Id");
							int ordinal2 = sqlDataReader.GetOrdinal("DirName");
							int ordinal3 = sqlDataReader.GetOrdinal("LeafName");
							int ordinal4 = sqlDataReader.GetOrdinal("UIVersion");
							int ordinal5 = sqlDataReader.GetOrdinal("InternalVersion");
							int ordinal6 = sqlDataReader.GetOrdinal("IsCurrentVersion");
							int ordinal7 = sqlDataReader.GetOrdinal("Size");
							int ordinal8 = sqlDataReader.GetOrdinal("DocFlags");
							int ordinal9 = sqlDataReader.GetOrdinal("TimeCreated");
							int ordinal10 = sqlDataReader.GetOrdinal("SetupPathVersion");
							int ordinal11 = sqlDataReader.GetOrdinal("SetupPath");
							int ordinal12 = sqlDataReader.GetOrdinal("ModifiedBy");
							FileMetadataSql fileMetadataSql = null;
							List<FileVersionMetadataSql> list = null;
							Logger.LogDbgToFile("File prod versions evaluation:");
							Logger.ShiftIndentation(1);
							while (sqlDataReader.Read())
							{
								// The resume rule matches GetWebFilesList. Here the skipping stops
								// only at the current-version row of the last enqueued id, because
								// that is the row that caused the enqueue. Its history rows, which
								// share the id, are skipped as well.
								if (num == 1)
								{
									if (empty == Guid.Empty)
									{
										num = 3;
									}
									else
									{
										if (!(empty == sqlDataReader.GetGuid(ordinal)))
										{
											continue;
										}
										if (!(!sqlDataReader.IsDBNull(ordinal6) && sqlDataReader.GetBoolean(ordinal6)))
										{
											continue;
										}
										num = 2;
										continue;
									}
								}
								// A change of id starts a new file and a fresh version list. Rows
								// of the same id keep adding to the same objects.
								if (fileMetadataSql == null || fileMetadataSql.Id != sqlDataReader.GetGuid(ordinal))
								{
									fileMetadataSql = new FileMetadataSql(sqlDataReader.GetGuid(ordinal));
									list = new List<FileVersionMetadataSql>();
								}
								// Only the current-version row fills the file and enqueues it. Any
								// history rows read for this id before it have already been added
								// to list. History rows that come after it are still added to the
								// same list object, which is already attached to the queued file.
								if (!sqlDataReader.IsDBNull(ordinal6) && sqlDataReader.GetBoolean(ordinal6))
								{
									// A NULL Size on the current row becomes 1, while on history
									// rows it becomes 0.
									fileMetadataSql.FillData(id, text + (sqlDataReader.IsDBNull(ordinal2) ? string.Empty : sqlDataReader.GetString(ordinal2)), sqlDataReader.IsDBNull(ordinal3) ? string.Empty : sqlDataReader.GetString(ordinal3), sqlDataReader.IsDBNull(ordinal4) ? 0 : sqlDataReader.GetInt32(ordinal4), sqlDataReader.IsDBNull(ordinal5) ? 0 : sqlDataReader.GetInt32(ordinal5), sqlDataReader.IsDBNull(ordinal7) ? 1 : sqlDataReader.GetInt32(ordinal7), sqlDataReader.IsDBNull(ordinal8) ? 0 : sqlDataReader.GetInt32(ordinal8), sqlDataReader.IsDBNull(ordinal9) ? DateTime.Now : sqlDataReader.GetDateTime(ordinal9), sqlDataReader.IsDBNull(ordinal10) ? ((byte)0) : sqlDataReader.GetByte(ordinal10), sqlDataReader.IsDBNull(ordinal11) ? string.Empty : sqlDataReader.GetString(ordinal11), sqlDataReader.IsDBNull(ordinal12) ? string.Empty : sqlDataReader.GetString(ordinal12));
									fileMetadataSql.Versions = list;
									try
									{
										Logger.LogDbgToFile("File from DB to enq: " + fileMetadataSql.name + ((list != null) ? string.Format(", versions: {0}", list.Count) : ""));
										fileQueue.Enqueue(fileMetadataSql);
									}
									catch (QueueCompleteException)
									{
										// The command is cancelled before the reader is closed.
										// Otherwise Close would first read through all remaining
										// rows of a query that is being abandoned.
										sqlCommand.Cancel();
										sqlDataReader.Close();
										throw;
									}
									empty = fileMetadataSql.Id;
									CheckForPause();
								}
								else
								{
									// History rows use the row's own editor login, falling back to
									// the file's modifiedBy. This relies on the file object for
									// this id already existing, which the id check above ensures.
									list.Add(new FileVersionMetadataSql(fileMetadataSql, sqlDataReader.IsDBNull(ordinal4) ? 0 : sqlDataReader.GetInt32(ordinal4), sqlDataReader.IsDBNull(ordinal5) ? 0 : sqlDataReader.GetInt32(ordinal5), sqlDataReader.IsDBNull(ordinal9) ? DateTime.Now : sqlDataReader.GetDateTime(ordinal9), sqlDataReader.IsDBNull(ordinal8) ? 0 : sqlDataReader.GetInt32(ordinal8), sqlDataReader.IsDBNull(ordinal7) ? 0 : sqlDataReader.GetInt32(ordinal7), sqlDataReader.IsDBNull(ordinal12) ? fileMetadataSql.modifiedBy : sqlDataReader.GetString(ordinal12)));
									Logger.LogDbgToFile("version: " + list[list.Count - 1].VersionLabel());
								}
							}
							Logger.ShiftIndentation(-1);
						}
						// Same recovery as GetWebFilesList. If the resume target was never found,
						// one last full pass runs, and it can enqueue files again.
						if (num == 1)
						{
							num = 3;
							flag = true;
						}
					}
					catch (SqlException ex)
					{
						Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
						// Only states 0 and 2 retry; any other state rethrows the SqlException.
						if (num == 0 || num == 2)
						{
							flag = true;
							num++;
							continue;
						}
						throw;
					}
				}
				while (flag);
			}
		}

		/// <summary>
		/// Loads the past versions of one file, ordered by UIVersion ascending. It takes the
		/// non-current AllDocs rows plus every AllDocVersions row for the file id and returns how
		/// many were found.
		/// </summary>
		public static int LoadFileVersions(FileMetadataSql file)
		{
			// The list is attached to the file before the query runs. If the read fails, the file
			// is left holding an empty or partly filled Versions list, and the exception is still
			// rethrown.
			List<FileVersionMetadataSql> list = new List<FileVersionMetadataSql>();
			file.Versions = list;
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
						int ordinal = sqlDataReader.GetOrdinal("UIVersion");
						int ordinal2 = sqlDataReader.GetOrdinal("InternalVersion");
						int ordinal3 = sqlDataReader.GetOrdinal("TimeCreated");
						int ordinal4 = sqlDataReader.GetOrdinal("DocFlags");
						int ordinal5 = sqlDataReader.GetOrdinal("Size");
						int ordinal6 = sqlDataReader.GetOrdinal("CreatedBy");
						while (sqlDataReader.Read())
						{
							// A version with no editor login falls back to the file's own
							// modifiedBy. A NULL TimeCreated becomes the local time at read.
							list.Add(new FileVersionMetadataSql(file, sqlDataReader.IsDBNull(ordinal) ? 0 : sqlDataReader.GetInt32(ordinal), sqlDataReader.IsDBNull(ordinal2) ? 0 : sqlDataReader.GetInt32(ordinal2), sqlDataReader.IsDBNull(ordinal3) ? DateTime.Now : sqlDataReader.GetDateTime(ordinal3), sqlDataReader.IsDBNull(ordinal4) ? 0 : sqlDataReader.GetInt32(ordinal4), sqlDataReader.IsDBNull(ordinal5) ? 0 : sqlDataReader.GetInt32(ordinal5), sqlDataReader.IsDBNull(ordinal6) ? file.modifiedBy : sqlDataReader.GetString(ordinal6)));
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "SQL: Unable to load file versions. File: " + file.path + "/" + file.name, ex);
					throw;
				}
			}
			return list.Count;
		}

		/// <summary>
		/// Writes the requested file content into outStream and returns the stream's total length,
		/// not just the bytes added by this call. When DocFlags bit 0x40 is clear, the bytes are
		/// read from the setup file on disk if that file exists. Otherwise they are opened through
		/// the SharePoint object model.
		/// </summary>
		public static long GetFileContent(CSharedTempStream outStream, FileMetadataSql file, FileVersionMetadataSql version = null)
		{
			byte[] array = new byte[4096];
			int num = 0;
			long num2 = 0L;
			try
			{
				if ((file.flags & 0x40) == 0L)
				{
					// The setup path is resolved under TEMPLATE with version fallbacks. When no
					// candidate exists, the File.Exists test below fails and the object model is
					// used instead.
					string validSetupPath = GetValidSetupPath("TEMPLATE\\" + file.setupPath, file.setupPathVersion);
					if (File.Exists(validSetupPath))
					{
						using FileStream fileStream = File.OpenRead(validSetupPath);
						while ((num = fileStream.Read(array, 0, array.Length)) > 0)
						{
							outStream.Write(array, 0, num);
							num2 += num;
						}
					}
					else
					{
						GetFileContentBySP(outStream, file, version);
					}
					// This message is logged on both the disk branch and the object-model branch.
					Logger.LogDbgToFile(file.name + " content loaded from sql");
				}
				else
				{
					GetFileContentBySP(outStream, file, version);
				}
			}
			catch (SPException)
			{
				throw;
			}
			catch (Exception ex2)
			{
				Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, FileMetadataToStr(file, version), ex2);
				// Content has already been written, so retrying would append a second copy after
				// it. The error is rethrown instead. Only a failure before any byte was written
				// falls back to the object model.
				if (outStream.Length > 0)
				{
					throw;
				}
				GetFileContentBySP(outStream, file, version);
			}
			return outStream.Length;
		}

		/// <summary>
		/// At VERY_DETAILED verbosity, logs every parameter as "name:value", joined with ", ",
		/// before running the reader.
		/// </summary>
		private static SqlDataReader ExecuteCommand(SqlCommand contentDBCommand, CommandBehavior commandBehavior = CommandBehavior.Default)
		{
			if (Logger.maxVerbosity == Logger.Verbosity.debug)
			{
				string text = "";
				foreach (SqlParameter parameter in contentDBCommand.Parameters)
				{
					if (text.Length > 0)
					{
						text += ", ";
					}
					text += $"{parameter.ParameterName}:{parameter.SqlValue}";
				}
				Logger.LogDbgToFile("Command params: " + text);
			}
			return contentDBCommand.ExecuteReader(commandBehavior);
		}

		/// <summary>
		/// Copies through a 4096-byte buffer. With no version given, it reads the file's current
		/// binary through SPFile. Otherwise it reads the given SPFileVersion.
		/// </summary>
		private static void GetFileContentBySP(CSharedTempStream outStream, FileMetadataSql file, FileVersionMetadataSql version = null)
		{
			byte[] array = new byte[4096];
			int num = 0;
			using Stream stream = ((version == null) ? file.GetSPFile().OpenBinaryStream((SPOpenBinaryOptions)4) : version.GetSPFileVersion().OpenBinaryStream());
			while ((num = stream.Read(array, 0, array.Length)) > 0)
			{
				outStream.Write(array, 0, num);
			}
		}

		/// <summary>
		/// Collects distinct member accounts that are not domain groups, across every content
		/// database of every web application in the local farm. Returns null when there is no farm
		/// or when any step fails, so callers must tell null apart from an empty list.
		/// </summary>
		public static List<AccountProps> GetShpUsers()
		{
			if (SPFarm.Local == null)
			{
				return null;
			}
			List<AccountProps> list = new List<AccountProps>();
			HashSet<string> hashSet = new HashSet<string>();
			HashSet<string> hashSet2 = new HashSet<string>();
			try
			{
				SPWebServiceCollection sPWebServiceCollection = new SPWebServiceCollection(SPFarm.Local);
				foreach (SPWebService item in sPWebServiceCollection)
				{
					foreach (SPWebApplication webApplication in item.WebApplications)
					{
						foreach (SPContentDatabase contentDatabase in webApplication.ContentDatabases)
						{
							using SqlConnection sqlConnection = new SqlConnection(contentDatabase.DatabaseConnectionString);
							sqlConnection.Open();
							using TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadCommitted, "GetShpUsers");
							using SqlCommand sqlCommand = new SqlCommand("SELECT distinct u.tp_SystemID systemId, u.tp_Login login\r\n                                    FROM AllSites s,\r\n                                      AllWebs w,\r\n                                      WebMembers m,\r\n                                      UserInfo u\r\n                                    WHERE s.Id = w.SiteId\r\n                                      AND w.Id = m.WebId\r\n                                      AND s.Id = u.tp_SiteID\r\n                                      AND m.UserId = u.tp_ID\r\n                                      AND s.Deleted = 0\r\n                                      AND w.DeleteTransactionId = 0x\r\n                                      AND u.tp_DomainGroup = 0", sqlConnection, transaction);
							sqlCommand.CommandTimeout = SqlCommandTimeout;
							using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
							int ordinal = sqlDataReader.GetOrdinal("systemId");
							int ordinal2 = sqlDataReader.GetOrdinal("login");
							while (sqlDataReader.Read())
							{
								if (!sqlDataReader.IsDBNull(ordinal) && !sqlDataReader.IsDBNull(ordinal2))
								{
									SqlBinary sqlBinary = sqlDataReader.GetSqlBinary(ordinal);
									AccountProps accountProps = new AccountProps(sqlDataReader.GetString(ordinal2), sqlBinary.Value);
									// An account is kept only when both its SystemUserID and its
									// Sid are new. An empty Sid is not deduplicated, so only the
									// SystemUserID check applies to it.
									if (hashSet.Add(accountProps.SystemUserID) && (string.IsNullOrEmpty(accountProps.Sid) || hashSet2.Add(accountProps.Sid)))
									{
										list.Add(accountProps);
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
			return list;
		}

		/// <summary>
		/// Builds a binary map of web applications (level 0), site collections (level 1) and webs
		/// (level 2). Alternatively, with displayOnly, it prints the map to the console, and the
		/// returned stream then stays empty. Site collections come from the config database
		/// SiteMap, and webs from each site's own content database.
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
			using (BinaryWriter bw = new BinaryWriter(memoryStream, Encoding.Unicode))
			{
				SPWebServiceCollection sPWebServiceCollection = new SPWebServiceCollection(SPFarm.Local);
				using SqlConnection sqlConnection = new SqlConnection(ShpDBStringManager.GetConfigDBConnectionString());
				try
				{
					sqlConnection.Open();
					using (TransactionWithLog transaction = TransactionWithLog.InitTransaction(sqlConnection, IsolationLevel.ReadCommitted, "GetWebStructure"))
					{
						using SqlCommand sqlCommand = new SqlCommand("SELECT Id, DatabaseId, Path, HostHeaderIsSiteName, Pairing FROM SiteMap WHERE ApplicationId = @AppId AND DeleteTransactionId = 0x ORDER BY Path", sqlConnection, transaction);
						sqlCommand.CommandTimeout = SqlCommandTimeout;
						foreach (SPWebService item in sPWebServiceCollection)
						{
							if (displayOnly)
							{
								Console.Out.WriteLine("Web service: {0}, {1}, {2}", item.TypeName, item.Name, item.DisplayName);
							}
							SPWebApplicationCollection webApplications = item.WebApplications;
							if (displayOnly)
							{
								Console.Out.WriteLine("Web application count: {0}", webApplications.Count);
							}
							foreach (SPWebApplication item2 in webApplications)
							{
								if (displayOnly)
								{
									Console.Out.WriteLine("Web App: {0}, {1}, {2}, {3}", item2.Name, item2.Status.ToString(), item2.OfficialFileName, item2.OfficialFileUrl);
								}
								else
								{
									WriteStructureEntry(bw, 0u, item2.Id, item2.DisplayName, null);
								}
								string text = item2.GetResponseUri((SPUrlZone)0).ToString();
								// The one command is reused for every web application, so the
								// previous @AppId has to be removed before it is added again.
								sqlCommand.Parameters.Clear();
								sqlCommand.Parameters.Add("@AppId", SqlDbType.UniqueIdentifier).Value = item2.Id;
								using SqlDataReader sqlDataReader = ExecuteCommand(sqlCommand);
								int ordinal = sqlDataReader.GetOrdinal("Id");
								int ordinal2 = sqlDataReader.GetOrdinal("DatabaseId");
								int ordinal3 = sqlDataReader.GetOrdinal("Path");
								int ordinal4 = sqlDataReader.GetOrdinal("HostHeaderIsSiteName");
								int ordinal5 = sqlDataReader.GetOrdinal("Pairing");
								while (sqlDataReader.Read())
								{
									bool boolean = sqlDataReader.GetBoolean(ordinal4);
									string text2 = (boolean ? (((sqlDataReader.GetByte(ordinal5) == 2) ? Uri.UriSchemeHttp : Uri.UriSchemeHttps) + "://" + sqlDataReader.GetString(ordinal3).TrimEnd('/')) : (text.TrimEnd('/') + sqlDataReader.GetString(ordinal3).TrimEnd('/')));
									Uri uri = new Uri(text2);
									if (displayOnly)
									{
										Console.Out.WriteLine("  Site: [{0}]", text2);
									}
									else
									{
										WriteStructureEntry(bw, 1u, sqlDataReader.GetGuid(ordinal), null, text2);
									}
									processedSites++;
									using SqlConnection sqlConnection2 = new SqlConnection(ShpDBStringManager.GetDBConnectionString(item2, sqlDataReader.GetGuid(ordinal2)));
									try
									{
										sqlConnection2.Open();
										using TransactionWithLog transaction2 = TransactionWithLog.InitTransaction(sqlConnection2, IsolationLevel.ReadCommitted, "GetWebStructure");
										using SqlCommand sqlCommand2 = new SqlCommand("SELECT Id, Title, FullUrl FROM AllWebs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x ORDER BY FullUrl", sqlConnection2, transaction2);
										sqlCommand2.CommandTimeout = SqlCommandTimeout;
										sqlCommand2.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = sqlDataReader.GetGuid(ordinal);
										using SqlDataReader sqlDataReader2 = ExecuteCommand(sqlCommand2);
										int ordinal6 = sqlDataReader2.GetOrdinal("Id");
										int ordinal7 = sqlDataReader2.GetOrdinal("Title");
										int ordinal8 = sqlDataReader2.GetOrdinal("FullUrl");
										while (sqlDataReader2.Read())
										{
											// Webs with a NULL id, title or URL are neither
											// written nor counted.
											if (!sqlDataReader2.IsDBNull(ordinal6) && !sqlDataReader2.IsDBNull(ordinal7) && !sqlDataReader2.IsDBNull(ordinal8))
											{
												// Host-named webs are built from the site's scheme
												// and authority. Other webs are built from the web
												// application URL. Trailing slashes are trimmed in
												// both cases.
												string text3 = (boolean ? (uri.Scheme + "://" + uri.Authority + "/" + sqlDataReader2.GetString(ordinal8)).TrimEnd('/') : (text + sqlDataReader2.GetString(ordinal8)).TrimEnd('/'));
												if (displayOnly)
												{
													Console.Out.WriteLine("    Web: {0}, [{1}]", sqlDataReader2.GetString(ordinal7), text3);
												}
												else
												{
													WriteStructureEntry(bw, 2u, sqlDataReader2.GetGuid(ordinal6), sqlDataReader2.GetString(ordinal7), text3);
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
										Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure for Site: " + text2, ex);
									}
								}
							}
						}
					}
				}
				catch (SqlException ex2)
				{
					if (displayOnly)
					{
						Console.Out.WriteLine("    ERROR (Exception: " + ex2.Message + ")");
					}
					Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure", ex2);
				}
			}
			return memoryStream;
		}

		/// <summary>
		/// Entry layout: uint level, uint siteFlags, the name as UTF-16 characters followed by a
		/// NUL char, then the URL in the same form. A null or empty name or URL writes only its NUL
		/// terminator, so the reader always finds exactly two terminators per entry.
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

		private static void ParseURL(string url, out string dirName, out string leafName)
		{
			Uri uri = new Uri(url.TrimEnd('/'));
			int num = uri.AbsolutePath.LastIndexOf('/');
			leafName = ((num >= 0) ? uri.AbsolutePath.Substring(num + 1) : uri.AbsolutePath);
			leafName = SPHttpUtility.UrlPathDecode(leafName, strict: false);
			dirName = ((num >= 0) ? uri.AbsolutePath.Substring(0, num).TrimStart('/') : string.Empty);
			dirName = SPHttpUtility.UrlPathDecode(dirName, strict: false);
		}

		/// <summary>
		/// Blocks the reading thread, polling once a second, while PauseExecution is set. The
		/// caller's reader, connection and transaction stay open for the whole pause.
		/// </summary>
		private static void CheckForPause()
		{
			while (PauseExecution)
			{
				System.Threading.Thread.Sleep(1000);
			}
		}

		public static string FileMetadataToStr(FileMetadataSql file, FileVersionMetadataSql version = null)
		{
			return $"FILE; path: {file.path}, name: {file.name}, flags: {file.flags}, modifiedBy: {file.modifiedBy}, timeLastModified: {file.timeLastModified}, uiVersion: {file.uiVersion}" + ((version == null) ? string.Empty : $", Version: {version.VersionLabel()}, flags: {version.flags}, timeCreated: {version.timeCreated}, uiVersion: {version.uiVersion}");
		}

		/// <summary>
		/// Web application count comes from the object model, and the site collection count from
		/// non-deleted SiteMap rows. A SqlException is logged and leaves siteCollectionsCnt at 0.
		/// </summary>
		public static void GetWebStructureStats(out int webAppsCnt, out int siteCollectionsCnt)
		{
			webAppsCnt = 0;
			siteCollectionsCnt = 0;
			if (SPFarm.Local == null)
			{
				throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
			}
			SPWebServiceCollection sPWebServiceCollection = new SPWebServiceCollection(SPFarm.Local);
			foreach (SPWebService item in sPWebServiceCollection)
			{
				SPWebApplicationCollection webApplications = item.WebApplications;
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
					siteCollectionsCnt = (int)sqlCommand.ExecuteScalar();
				}
			}
			catch (SqlException ex)
			{
				Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure", ex);
			}
		}

		/// <summary>
		/// Maps the stored setup path version to the number passed to GetVersionedGenericSetupPath.
		/// For example, 3 gives 12. Values other than 2, 3 and 4 pass through unchanged.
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
		/// Tries the mapped version first, then 14, 12 and 60, and returns the first path that
		/// exists, or string.Empty when none exists.
		/// </summary>
		private static string GetValidSetupPath(string setupPath, byte setupPathVersion)
		{
			string text = SPUtility.GetVersionedGenericSetupPath(setupPath, GetSetupPathNumberFromVersion(setupPathVersion));
			if (File.Exists(text))
			{
				return text;
			}
			text = SPUtility.GetVersionedGenericSetupPath(setupPath, 14);
			if (File.Exists(text))
			{
				return text;
			}
			text = SPUtility.GetVersionedGenericSetupPath(setupPath, 12);
			if (File.Exists(text))
			{
				return text;
			}
			text = SPUtility.GetVersionedGenericSetupPath(setupPath, 60);
			if (File.Exists(text))
			{
				return text;
			}
			return string.Empty;
		}
	}
}

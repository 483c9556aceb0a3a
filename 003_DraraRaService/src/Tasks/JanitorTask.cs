/*
 * Deletes files and directories from disk, records a path in a delete queue when removal fails,
 * and marks a user's matching uploads finished after a file is removed.
 * TryToDeleteOrQueueForLaterIfFailed makes one immediate attempt, and ProcessDeleteQueue, run as a
 * Hangfire job, retries each queued row. A row's record is removed once its path is deleted or no
 * longer exists; otherwise its failed-attempt count goes up. Upload statuses are updated only when
 * a file is deleted, never for a directory.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.JanitorService;
using DraraRa.Service.Services;
using Hangfire;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using File = DraraRa.Service.Model.JanitorService.File;

namespace DraraRa.Service.Tasks
{
    public class JanitorTask
    {
        private readonly JanitorDbService janitorDbService;
        private readonly UploadDbService uploadDbService;

        public JanitorTask(  IConfiguration configuration
                           , JanitorDbService janitorDbService
                           , UploadDbService uploadDbService)
        {
            this.janitorDbService = janitorDbService;
            this.uploadDbService = uploadDbService;
        }

        /// <summary>
        /// Attributes are read first to choose between directory and file deletion; a missing path
        /// counts as done, an IO or access error queues it, and any other error returns without
        /// queueing.
        /// </summary>
        public void TryToDeleteOrQueueForLaterIfFailed(string path, string userId)
        {
            FileAttributes attr;
            try
            {
                attr = System.IO.File.GetAttributes(path);
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is FileNotFoundException)
            {
                return; // Already gone, nothing to do
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                janitorDbService.AddFileToDeleteQueue(new File
                {
                    Id = Guid.NewGuid(),
                    Path = path,
                    UserId = userId
                });
                return;
            }
            catch
            {
                return;
            }

            try
            {
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    System.IO.Directory.Delete(path, recursive: true);
                }
                else
                {
                    System.IO.File.Delete(path);
                    UpdateStatusOnDelete(path, userId);
                }
            }
            catch
            {
                // A failure in the upload status update also lands here, so a file that was
                // already deleted can be queued; the next queue run finds it missing and drops the
                // record.
                janitorDbService.AddFileToDeleteQueue(new File
                {
                    Id = Guid.NewGuid(),
                    Path = path,
                    UserId = userId
                });
            }
        }

        /// <summary>
        /// Hangfire lets only one run hold the lock at a time, waiting up to 5 seconds for it, and
        /// a failed run is deleted rather than retried.
        /// </summary>
        [DisableConcurrentExecution(timeoutInSeconds: 5)]
        [AutomaticRetry(Attempts = 0, LogEvents = false, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        [SetExpirationTime(10)]
        public async Task ProcessDeleteQueue()
        {
            // The queue is read once into a list, so rows added during this run are handled by a
            // later run.
            List<File> rows = janitorDbService.GetFilesToCleanup().ToList();
            foreach (File file in rows)
            {
                FileAttributes attr;
                try
                {
                    attr = System.IO.File.GetAttributes(file.Path);
                }
                catch (Exception ex) when (ex is DirectoryNotFoundException || ex is FileNotFoundException)
                {
                    janitorDbService.RemoveRecord(null, file.Id);
                    continue;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    janitorDbService.IncrementFailedAttempt(null, file.Id);
                    continue;
                }
                catch (Exception)
                {
                    // Here unexpected errors drop the record, while the immediate attempt ignores
                    // them without queueing.
                    janitorDbService.RemoveRecord(null, file.Id);
                    continue;
                }

                try
                {
                    if (attr.HasFlag(FileAttributes.Directory))
                    {
                        System.IO.Directory.Delete(file.Path, recursive: true);
                    }
                    else
                    {
                        System.IO.File.Delete(file.Path);
                        UpdateStatusOnDelete(file.Path, file.UserId);
                    }
                    // The record is removed only after both the delete and the status update
                    // succeed; a throw from either keeps the row for the next run.
                    janitorDbService.RemoveRecord(null, file.Id);
                }
                catch 
                {
                    janitorDbService.IncrementFailedAttempt(null, file.Id);
                }
            }
        }

        /// <summary>
        /// Only the file name part is compared with each upload's FileName, for example
        /// "/data/u1/abc.pdf" gives "abc.pdf". RemoveFinished runs even when nothing matched, so
        /// any uploads of that user already marked finished are removed as well.
        /// </summary>
        private void UpdateStatusOnDelete(string path, string userId)
        {
            //path only contains the guid with extension
            string fileName = Path.GetFileName(path);

            //finding upload for the deleted file
            var rows = uploadDbService.ListUploads(userId);
            foreach (var row in rows)
            {
                if (fileName == row.FileName)
                {
                    row.Status = "FINISHED";
                    uploadDbService.UpdateRecord(row);
                }
            }

            //after update to finished we can cleanup
            uploadDbService.RemoveFinished(userId);
        }
    }
}

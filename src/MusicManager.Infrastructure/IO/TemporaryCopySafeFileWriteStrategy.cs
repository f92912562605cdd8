/*
 * Applies a caller-supplied change to a file without touching the original until the change has
 * succeeded. It checks that the path is present and the file exists and can be opened for writing,
 * then copies the file to a uniquely named temporary file in the same directory. The caller's
 * mutation and optional validation run against that copy. The copy then takes the original's place
 * via File.Replace, or via two moves if that call fails, with the old content kept under a ".bak"
 * name until the swap succeeds. Expected failures come back as SafeFileWriteResult values with an
 * error kind; cancellation is rethrown once the temporary file has been removed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO;

namespace MusicManager.Infrastructure.IO
{
    /// <summary>
    /// Eine sichere Dateischreib-Strategie, die Änderungen in eine temporäre Kopie schreibt,
    /// diese validiert und anschließend atomar per File.Replace ersetzt.
    /// </summary>
    public sealed class TemporaryCopySafeFileWriteStrategy : ISafeFileWriteStrategy
    {
        /// <summary>
        /// Shared by every stage that can hit a sharing or lock violation, so the user sees the
        /// same text whether the lock is found during the probe, the copy, the mutation or the
        /// replace.
        /// </summary>
        private const string FileLockedMessage = "Die Datei wird von einem anderen Programm verwendet. Bitte schließen Sie alle Anwendungen, die diese Datei geöffnet haben, und versuchen Sie es erneut.";
        private const string AccessDeniedMessage = "Kein Schreibzugriff auf die Datei. Bitte prüfen Sie Dateiattribute (schreibgeschützt?) und Berechtigungen.";

        /// <summary>
        /// Never null after construction, so the logging calls below need no null checks.
        /// </summary>
        private readonly ILogger<TemporaryCopySafeFileWriteStrategy> _logger;

        public TemporaryCopySafeFileWriteStrategy(ILogger<TemporaryCopySafeFileWriteStrategy>? logger = null)
        {
            _logger = logger ?? NullLogger<TemporaryCopySafeFileWriteStrategy>.Instance;
        }

        /// <summary>
        /// Returns a failure result rather than throwing for a blank path, a missing file, I/O
        /// problems and failed validation. It throws ArgumentNullException for a null mutateAsync,
        /// and it throws OperationCanceledException when cancelled.
        /// </summary>
        public async Task<SafeFileWriteResult> ExecuteAsync(
            string targetFilePath,
            Func<string, CancellationToken, Task> mutateAsync,
            Func<string, CancellationToken, Task<bool>>? validateAsync = null,
            CancellationToken cancellationToken = default)
        {
            // The token is checked before the argument check, so a cancelled call throws
            // OperationCanceledException even when mutateAsync is null.
            cancellationToken.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(mutateAsync);

            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                return SafeFileWriteResult.Failure("Kein Dateipfad angegeben.");
            }

            if (!File.Exists(targetFilePath))
            {
                _logger.LogWarning("Die Datei '{FilePath}' existiert nicht.", targetFilePath);
                return SafeFileWriteResult.Failure($"Die Datei '{targetFilePath}' existiert nicht.");
            }

            // The probe stream is disposed as soon as the block ends, so no lock is held
            // afterwards; the file can still become locked later, which is why every later stage
            // repeats the lock handling.
            try
            {
                // Initialer Zugriffstest, um fehlenden Schreibzugriff oder Sperren vorab abzufangen
                using var testStream = new FileStream(targetFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning(ex, "Kein Schreibzugriff auf die Datei '{FilePath}'.", targetFilePath);
                return SafeFileWriteResult.Failure(AccessDeniedMessage, SafeFileWriteErrorKind.AccessDenied);
            }
            catch (IOException ex) when (IsFileLocked(ex))
            {
                _logger.LogWarning(ex, "Die Datei '{FilePath}' ist durch einen anderen Prozess gesperrt.", targetFilePath);
                return SafeFileWriteResult.Failure(FileLockedMessage, SafeFileWriteErrorKind.FileLocked);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "I/O-Fehler beim Öffnen der Datei '{FilePath}'.", targetFilePath);
                return SafeFileWriteResult.Failure($"I/O-Fehler beim Öffnen der Datei: {ex.Message}", SafeFileWriteErrorKind.InternalError);
            }

            // Relative paths are resolved against the current directory here, so the temporary and
            // backup paths are built from the same absolute location as the target.
            var fullTargetPath = Path.GetFullPath(targetFilePath);
            var directory = Path.GetDirectoryName(fullTargetPath) ?? string.Empty;
            var originalFileName = Path.GetFileNameWithoutExtension(fullTargetPath);
            var extension = Path.GetExtension(fullTargetPath);

            // For "song.mp3" this yields "song.tmp_" plus 32 hex digits plus ".mp3": the original
            // extension is kept, and the GUID keeps concurrent runs on the same file from
            // colliding.
            var tempFileName = $"{originalFileName}.tmp_{Guid.NewGuid():N}{extension}";
            var tempFilePath = Path.Combine(directory, tempFileName);
            // The backup name is fixed, for example "song.mp3.bak", so a file already at that path
            // is replaced during step 4.
            var backupFilePath = fullTargetPath + ".bak";

            // 1. Erstelle eine temporäre Kopie der Originaldatei
            try
            {
                // Task.Run only honours the token before the delegate starts; a copy already
                // running is not interrupted, hence the second check after the await.
                await Task.Run(() =>
                {
                    File.Copy(fullTargetPath, tempFilePath, overwrite: true);
                    var attributes = File.GetAttributes(tempFilePath);
                    // A copied file can carry the source's read-only flag, which would make the
                    // mutation fail on the temporary copy; only that flag is cleared and the other
                    // attributes are kept.
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(tempFilePath, attributes & ~FileAttributes.ReadOnly);
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The copy may have been partly written, so it is removed before the exception
                // propagates; TryDeleteFile ignores a file that was never created.
                TryDeleteFile(tempFilePath);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                TryDeleteFile(tempFilePath);
                _logger.LogWarning(ex, "Kein Schreibzugriff beim Erstellen der temporären Kopie für '{FilePath}'.", fullTargetPath);
                return SafeFileWriteResult.Failure(AccessDeniedMessage, SafeFileWriteErrorKind.AccessDenied);
            }
            catch (IOException ex) when (IsFileLocked(ex))
            {
                TryDeleteFile(tempFilePath);
                _logger.LogWarning(ex, "Datei '{FilePath}' während des Kopierens gesperrt.", fullTargetPath);
                return SafeFileWriteResult.Failure(FileLockedMessage, SafeFileWriteErrorKind.FileLocked);
            }
            catch (Exception ex)
            {
                TryDeleteFile(tempFilePath);
                _logger.LogError(ex, "Fehler beim Erstellen der temporären Kopie von '{FilePath}'.", fullTargetPath);
                return SafeFileWriteResult.Failure($"Fehler beim Erstellen der temporären Datei: {ex.Message}", SafeFileWriteErrorKind.InternalError);
            }

            // Covers cancellation that arrives while the copy is running, before any caller code
            // touches the temporary file.
            if (cancellationToken.IsCancellationRequested)
            {
                TryDeleteFile(tempFilePath);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // 2. Mutation auf die temporäre Kopie anwenden
            try
            {
                // The mutation receives only the temporary path; the target file keeps its
                // original content until step 4.
                await mutateAsync(tempFilePath, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                TryDeleteFile(tempFilePath);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                TryDeleteFile(tempFilePath);
                _logger.LogWarning(ex, "Kein Schreibzugriff während der Mutation von '{FilePath}'.", fullTargetPath);
                return SafeFileWriteResult.Failure(AccessDeniedMessage, SafeFileWriteErrorKind.AccessDenied);
            }
            catch (IOException ex) when (IsFileLocked(ex))
            {
                TryDeleteFile(tempFilePath);
                _logger.LogWarning(ex, "Datei '{FilePath}' während der Mutation gesperrt.", fullTargetPath);
                return SafeFileWriteResult.Failure(FileLockedMessage, SafeFileWriteErrorKind.FileLocked);
            }
            catch (Exception ex)
            {
                TryDeleteFile(tempFilePath);
                _logger.LogWarning(ex, "Fehler während der Mutation für '{FilePath}': {ErrorMessage}", fullTargetPath, ex.Message);
                return SafeFileWriteResult.Failure($"Fehler beim Bearbeiten der Datei: {ex.Message}", SafeFileWriteErrorKind.InternalError);
            }

            // 3. Validierung ausführen, falls angegeben
            if (validateAsync is not null)
            {
                // Validation is optional; when validateAsync is null, the mutated copy is accepted
                // as is.
                bool validationSuccess;
                try
                {
                    validationSuccess = await validateAsync(tempFilePath, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    TryDeleteFile(tempFilePath);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any exception from the validator, I/O errors included, is reported as
                    // ValidationFailed rather than being classified as a lock or an access
                    // problem.
                    TryDeleteFile(tempFilePath);
                    _logger.LogWarning(ex, "Validierung für '{FilePath}' schlug mit einer Ausnahme fehl: {ErrorMessage}", fullTargetPath, ex.Message);
                    return SafeFileWriteResult.Failure($"Die Validierung der geschriebenen Datei ist fehlgeschlagen: {ex.Message}", SafeFileWriteErrorKind.ValidationFailed);
                }

                if (!validationSuccess)
                {
                    TryDeleteFile(tempFilePath);
                    _logger.LogWarning("Validierung der Datei '{FilePath}' ist fehlgeschlagen.", fullTargetPath);
                    return SafeFileWriteResult.Failure("Die Validierung der geschriebenen Datei ist fehlgeschlagen.", SafeFileWriteErrorKind.ValidationFailed);
                }
            }

            // 4. Atomares Ersetzen der Datei (File.Replace)
            var backupCreated = false;
            try
            {
                // On success, the temporary file takes the target's name and the previous content
                // sits at the backup path, so the temporary path no longer exists afterwards.
                File.Replace(tempFilePath, fullTargetPath, backupFilePath);
                backupCreated = true;
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or IOException)
            {
                // A PlatformNotSupportedException never counts as a lock, so it always falls
                // through to the move fallback.
                if (IsFileLocked(ex))
                {
                    TryDeleteFile(tempFilePath);
                    _logger.LogWarning(ex, "Datei '{FilePath}' während File.Replace gesperrt.", fullTargetPath);
                    return SafeFileWriteResult.Failure(FileLockedMessage, SafeFileWriteErrorKind.FileLocked);
                }

                // The fallback is not atomic: between the two moves, no file exists at the target
                // path.
                _logger.LogInformation(ex, "File.Replace nicht möglich für '{FilePath}'. Führe Fallback via File.Move aus.", fullTargetPath);

                try
                {
                    // backupCreated is set only after the original has been moved away, so the
                    // error messages below mention the backup only when it really holds the
                    // original content.
                    File.Move(fullTargetPath, backupFilePath, overwrite: true);
                    backupCreated = true;
                    try
                    {
                        File.Move(tempFilePath, fullTargetPath);
                    }
                    catch
                    {
                        // Finale Verschiebung fehlgeschlagen: Versuche, die Originaldatei aus der Sicherungskopie wiederherzustellen
                        TryRestoreOriginalFromBackup(backupFilePath, fullTargetPath);
                        // The original exception is rethrown so the handlers below classify it;
                        // the restore attempt has already run by then.
                        throw;
                    }
                }
                catch (UnauthorizedAccessException ex2)
                {
                    TryDeleteFile(tempFilePath);
                    _logger.LogWarning(ex2, "Kein Schreibzugriff während Fallback-Move für '{FilePath}'.", fullTargetPath);
                    // If the restore succeeded, the backup no longer exists and the plain message
                    // is used; otherwise the user is told where the original content lies.
                    var msg = backupCreated && File.Exists(backupFilePath)
                        ? $"{AccessDeniedMessage} Eine Sicherungskopie liegt unter '{backupFilePath}'."
                        : AccessDeniedMessage;
                    return SafeFileWriteResult.Failure(msg, SafeFileWriteErrorKind.AccessDenied);
                }
                catch (IOException ex2) when (IsFileLocked(ex2))
                {
                    TryDeleteFile(tempFilePath);
                    _logger.LogWarning(ex2, "Datei '{FilePath}' während Fallback-Move gesperrt.", fullTargetPath);
                    var msg = backupCreated && File.Exists(backupFilePath)
                        ? $"{FileLockedMessage} Eine Sicherungskopie liegt unter '{backupFilePath}'."
                        : FileLockedMessage;
                    return SafeFileWriteResult.Failure(msg, SafeFileWriteErrorKind.FileLocked);
                }
                catch (Exception ex2)
                {
                    TryDeleteFile(tempFilePath);
                    _logger.LogError(ex2, "Fehler beim Ersetzen der Datei '{FilePath}' via Fallback.", fullTargetPath);
                    var msg = backupCreated && File.Exists(backupFilePath)
                        ? $"Fehler beim Ersetzen der Datei ({ex2.Message}). Eine Sicherungskopie liegt unter '{backupFilePath}'."
                        : $"Fehler beim Ersetzen der Datei: {ex2.Message}";
                    return SafeFileWriteResult.Failure(msg, SafeFileWriteErrorKind.InternalError);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // UnauthorizedAccessException is not an IOException, so when File.Replace throws
                // it, the filter above skips it and it lands here without any fallback attempt.
                TryDeleteFile(tempFilePath);
                _logger.LogWarning(ex, "Kein Schreibzugriff während File.Replace für '{FilePath}'.", fullTargetPath);
                return SafeFileWriteResult.Failure(AccessDeniedMessage, SafeFileWriteErrorKind.AccessDenied);
            }
            catch (Exception ex)
            {
                TryDeleteFile(tempFilePath);
                _logger.LogError(ex, "Unerwarteter Fehler während File.Replace für '{FilePath}'.", fullTargetPath);
                return SafeFileWriteResult.Failure($"Fehler beim Ersetzen der Datei: {ex.Message}", SafeFileWriteErrorKind.InternalError);
            }

            // Erfolg: Sicherungsdatei löschen
            if (backupCreated && File.Exists(backupFilePath))
            {
                // Failing to delete the backup is only logged; the new content is already in
                // place, so the call still reports success.
                try
                {
                    File.Delete(backupFilePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Sicherungsdatei '{BackupPath}' konnte nach erfolgreichem Schreiben nicht gelöscht werden.", backupFilePath);
                }
            }

            // After a successful replace or move the temporary file is normally gone, and this
            // only removes a leftover.
            TryDeleteFile(tempFilePath);

            return SafeFileWriteResult.Success();
        }

        /// <summary>
        /// Moves the backup back only when nothing occupies the target path, so it never overwrites
        /// a file that did arrive there; errors are logged and swallowed so the caller's rethrow
        /// still carries the original exception.
        /// </summary>
        private void TryRestoreOriginalFromBackup(string backupFilePath, string targetFilePath)
        {
            try
            {
                if (File.Exists(backupFilePath) && !File.Exists(targetFilePath))
                {
                    File.Move(backupFilePath, targetFilePath);
                    _logger.LogInformation("Originaldatei aus Sicherungskopie '{BackupPath}' nach '{TargetPath}' wiederhergestellt.", backupFilePath, targetFilePath);
                }
            }
            catch (Exception restoreEx)
            {
                _logger.LogError(restoreEx, "Rollback fehlgeschlagen: Originaldatei konnte nicht aus '{BackupPath}' nach '{TargetPath}' wiederhergestellt werden.", backupFilePath, targetFilePath);
            }
        }

        /// <summary>
        /// Only the low 16 bits of the HResult are compared: for 0x80070020, the mask gives 0x20,
        /// which is 32, so it is treated as locked. Exceptions other than IOException always yield
        /// false.
        /// </summary>
        private static bool IsFileLocked(Exception exception)
        {
            if (exception is IOException ioException)
            {
                // ERROR_SHARING_VIOLATION (32) bzw. ERROR_LOCK_VIOLATION (33)
                var errorCode = ioException.HResult & 0xFFFF;
                var isSharingOrLockViolation = errorCode is 32 or 33;
                return isSharingOrLockViolation
                    || ioException.HResult == unchecked((int)0x80070020)
                    || ioException.HResult == unchecked((int)0x80070021);
            }

            return false;
        }

        /// <summary>
        /// Errors are logged, never thrown, because this runs inside catch blocks, where a new
        /// exception would replace the one being handled; blank paths are ignored.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Temporäre Datei '{TempPath}' konnte nicht gelöscht werden.", path);
            }
        }
    }
}

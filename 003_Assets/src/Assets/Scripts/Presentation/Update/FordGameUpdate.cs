/*
 * Runs the client update flow as a small state machine driven by coroutines. Check fetches the
 * version document only and stops at Offered when a package is available. Download repeats that
 * fetch, then streams the archive into a fresh work folder, refusing data past the declared size.
 * It then verifies the archive and hands it to the installer on a worker thread, and quits the
 * application on success. Cancel aborts whichever request is in flight, and every failure ends in
 * Failed with a user-facing message.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Actor.Presentation
{
    /// <summary>Checks for and installs a newer packaged Windows client.</summary>
    internal sealed class FordGameUpdate : MonoBehaviour
    {
        private const string Platform = "windows-x64";
        private const string Root = "Bell at the Ford";
        private FordRelease.Package package;
        /// <summary>
        /// Holds the in-flight request so Cancel can abort it; a non-null value makes Working true.
        /// </summary>
        private UnityWebRequest request;
        private bool cancelled;

        internal enum Stage { Check, Current, Offered, Download, Install, Failed }
        internal Stage State { get; private set; }
        internal string Message { get; private set; }
        internal int Percent { get; private set; }
        /// <summary>
        /// Working also covers Install, when no request exists but verification is running.
        /// </summary>
        internal bool Working => request != null || State == Stage.Install;

        internal void Check()
        {
            // Calls made while a request or installation is in progress are ignored, so only one
            // Fetch runs at a time.
            if (Working) return;
            State = Stage.Check;
            Message = "Проверяем версию на сервере…";
            StartCoroutine(Fetch(false));
        }

        internal void Download()
        {
            // Downloading is allowed only after a check has offered a package; the version is
            // fetched again before the archive.
            if (State != Stage.Offered || Working) return;
            State = Stage.Download;
            Message = "Загружаем обновление…";
            Percent = 0;
            StartCoroutine(Fetch(true));
        }

        internal void Cancel()
        {
            if (request == null) return;
            cancelled = true;
            // Aborting completes the request, and Fetch then sees cancelled and returns to Current
            // instead of reporting a failure.
            request.Abort();
        }

        private void Fail(string reason)
        {
            State = Stage.Failed;
            Message = reason;
        }

        private IEnumerator Fetch(bool archive)
        {
            cancelled = false;
            yield return AndroidNetworkReadiness.Network();
            using (var check = FordRelease.Json("version.json"))
            {
                request = check;
                AndroidNetworkReadiness.Bypass(request);
                var version = request.SendWebRequest();
                while (!version.isDone) yield return null;
                // Cleared before inspecting the result, so Working is false once this stage ends,
                // whatever path follows.
                request = null;
                if (cancelled)
                {
                    State = Stage.Current;
                    yield break;
                }
                if (check.error != null) { Fail("Сервер обновлений не ответил."); yield break; }
                package = FordRelease.ParseVersion(check.downloadHandler.text);
            }
            // A null package means the version text could not be parsed.
            if (package == null) { Fail("Сервер обновлений отдал некорректную версию."); yield break; }
            if (!package.Available)
            {
                State = Stage.Current;
                Message = "Установлена последняя версия.";
                yield break;
            }
            if (!archive)
            {
                State = Stage.Offered;
                Message = "Доступна новая версия. Текущий сеанс не будет прерван.";
                yield break;
            }
            if (!FordWindowsUpdateInstaller.Supported) { Fail("На этой платформе обновление выполняется в магазине приложений."); yield break; }
            // Each download gets its own folder under a new GUID, and CreateNew makes the write
            // fail rather than overwrite an existing file.
            string work = Path.Combine(FordWindowsUpdateInstaller.WorkRoot, Guid.NewGuid().ToString("N"));
            string file = Path.Combine(work, FordRelease.File);
            try
            {
                Directory.CreateDirectory(work);
                using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (request = new UnityWebRequest(package.Url))
                {
                    request.downloadHandler = new LimitedDownload(output, package.Bytes);
                    request.disposeDownloadHandlerOnDispose = true;
                    request.timeout = 900;
                    AndroidNetworkReadiness.Bypass(request);
                    var transfer = request.SendWebRequest();
                    while (!transfer.isDone)
                    {
                        Percent = (int)(request.downloadProgress * 100f);
                        yield return null;
                    }
                    if (cancelled) { State = Stage.Current; Message = "Проверьте версию ещё раз."; yield break; }
                    if (request.error != null) { Fail(request.responseCode == 413 ? "Загружено больше объявленного размера." : "Не удалось скачать обновление."); yield break; }
                }

                State = Stage.Install;
                Message = "Проверяем загрузку и перезапускаем клиент…";
                var verifiedFile = file;
                // Verification and installer launch run on the thread pool so the coroutine keeps
                // yielding. CheckArchive reports problems by throwing, and an
                // InvalidDataException's message is shown to the user.
                var install = Task.Run(() =>
                {
                    FordRelease.CheckArchive(verifiedFile, package, Root);
                    if (!FordWindowsUpdateInstaller.Start(verifiedFile, package.Sha256, out string error))
                        return string.IsNullOrEmpty(error) ? "Не удалось установить обновление." : error;
                    return null;
                });
                while (!install.IsCompleted) yield return null;
                if (install.IsFaulted || install.Result != null)
                {
                    Fail(install.IsFaulted
                        ? ((install.Exception.GetBaseException() is InvalidDataException found) ? found.Message : "Не удалось запустить установку обновления.")
                        : install.Result);
                    yield break;
                }
                // Clearing file keeps the verified archive on disk for the installer instead of
                // deleting it in finally.
                file = null;
                Application.Quit();
            }
            finally
            {
                // Also runs when the coroutine exits early via yield break, so a partial or
                // rejected archive is deleted. Delete errors are ignored.
                request = null;
                if (file != null)
                {
                    try { File.Delete(file); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Streams each received chunk straight to the file through a 64 KB reusable buffer;
        /// returning false makes the request fail.
        /// </summary>
        private sealed class LimitedDownload : DownloadHandlerScript
        {
            private readonly Stream output;
            private readonly long limit;
            private long received;
            public LimitedDownload(Stream output, long limit) : base(new byte[64 * 1024]) { this.output = output; this.limit = limit; }
            protected override bool ReceiveData(byte[] data, int length)
            {
                // Refuses any chunk that would push the total past the declared size. For example,
                // with limit 100 and 90 received, a 20-byte chunk aborts.
                if (length < 0 || length > limit - received) return false;
                try { if (length > 0) output.Write(data, 0, length); received += length; return true; }
                catch (IOException) { return false; }
            }
        }
    }
}

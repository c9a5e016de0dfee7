/*
 * Sends a local file to the media service as a diagnostics upload on a thread-pool worker, then
 * reports the outcome to the user through the WPF dispatcher. QueueUpload packs the path and the
 * silent flag for UploadFile. UploadFile reads the whole file, builds a URL with MakeUrl from the
 * session data held in Cache, and POSTs the bytes, trying up to four times. A lock around URL
 * building and the network attempts makes uploads on one instance run one at a time. Dialogs are
 * posted with BeginInvoke, so the worker never waits for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using Meldatec.MediaService;
using Meldatec.UI;

namespace Meldatec.Backend
{
    public class DiagnosticsUpload
    {
        /// <summary>
        /// Source of the session cookie, user ID and the home and media nodes. Each upload reads
        /// these when it runs, not when it is queued.
        /// </summary>
        public readonly Cache Cache;

        public DiagnosticsUpload(Cache cache)
        {
            Cache = cache;
        }

        /// <summary>
        /// Path appended after the host. MakeUrl adds each parameter after the trailing '?' as
        /// key=value&amp;.
        /// </summary>
        private const string TransferUrl = "/mediaservice/benrulz.transfer?";

        /// <summary>
        /// Gives the parameterless success dialog method a concrete delegate type, because
        /// Dispatcher.BeginInvoke takes a Delegate.
        /// </summary>
        private delegate void DummyDelegate();

        /// <summary>
        /// Returns at once. The array order (path, then silent) must match the casts at the top of
        /// UploadFile. When silent is true, the disconnected and success dialogs are skipped.
        /// </summary>
        public void QueueUpload(string localFile, bool silent)
        {
            ThreadPool.QueueUserWorkItem(UploadFile, new object[] { localFile, silent });
        }

        private string MakeUrl(Dictionary<string, object> parameters, bool isWrite)
        {
            var homeNode = Cache.HomeNode;
            var mediaNode = Cache.MediaNode;
            if (homeNode == null || mediaNode == null)
                return null;

            var temp = new StringBuilder();
            var dataNode = isWrite ? Cache.HomeNode : Cache.MediaNode;
            temp.Append("https://");
            temp.Append(dataNode.hostname);
            temp.Append(TransferUrl);
            // Parameters come out in the dictionary's enumeration order, each value as its
            // ToString text.
            foreach (var parameter in parameters)
            {
                temp.AppendFormat("{0}={1}&", parameter.Key, parameter.Value);
            }

            return temp.ToString();
        }

        /// <summary>
        /// Worker for QueueUpload. The file is read fully into memory first, so every attempt can
        /// resend the same buffer and ContentLength is known in advance.
        /// </summary>
        private void UploadFile(object state)
        {
            var data = (object[])state;
            var localFile = (string)data[0];
            var silent = (bool)data[1];

            byte[] fileData;
            try
            {
                fileData = File.ReadAllBytes(localFile);
            }
            catch (Exception ex)
            {
                // A file that cannot be read ends the upload with only a log entry; no dialog is
                // shown whatever silent is.
                Log.Write("DiagnosticsUpload::UploadFile: unable to read log file: " + ex.ToString());
                return;
            }

            // Read once, outside the lock; every attempt uses this cookie and user ID.
            var sessionCookie = Cache.SessionCookie;
            var ownerUid = Cache.UserID;

            // A second queued upload on the same instance waits here until the first has finished
            // all its attempts.
            lock (this)
            {
                var temp = new Dictionary<string, object>();
                temp["method"] = "uploaddiagnostics";
                temp["session_cookie"] = sessionCookie;
                temp["target_uid"] = ownerUid;
                temp["log_type"] = "PC" ;

                // true selects the home node's host for this write.
                var url = MakeUrl(temp, true);
                if (url == null)
                {
                    Log.Write("DiagnosticsUpload::UploadFile: Unable to get URL - possibly disconnected or logged out");

                    if (!silent)
                    {
                        // Any exception while posting the dialog is swallowed, so the worker
                        // thread ends quietly.
                        try
                        {
                            var app = Application.Current;
                            if (app != null)
                            {
                                // ApplicationIdle holds the dialog until the UI has no other work,
                                // and BeginInvoke returns without waiting for it.
                                app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                    new ShowFailureDialogDelegate(ShowFailureDialog), "Disconnected from internet");
                            }
                        }
                        catch
                        {
                        }
                    }
                    return;
                }
                // The cookie is masked before logging. The null-or-empty check is needed because
                // string.Replace throws on a null or empty value to find.
                Log.Write("DiagnosticsUpload::UploadFile: url = " + (string.IsNullOrEmpty(sessionCookie) ? url : url.Replace(sessionCookie, "***")));

                const int maxTries = 3;
                // tryCount runs from 0 through maxTries, so up to four attempts are made.
                // A new request is built for each attempt.
                for (var tryCount = 0; tryCount <= maxTries; tryCount++)
                {
                // A fresh request is needed per attempt because an HttpWebRequest cannot be reused
                // once its stream or response has been obtained.
                HttpWebRequest request;
                try
                {
                    // If the request cannot be created, the upload ends at once, with no retry and
                    // no dialog.
                    request = WebRequest.Create(url) as HttpWebRequest;
                    if (request == null)
                    {
                        Log.Write("DiagnosticsUpload::UploadFile: could not create web request?");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("DiagnosticsUpload::UploadFile: unable to created web request: " + ex.ToString());
                    return;
                }

                // ForceHttps picks the HTTPS proxy, otherwise the HTTP proxy is used. With no
                // matching proxy, or no settings, the request keeps its default proxy.
                var settings = UserSettings.Instance.NetworkSettings;
                if (settings != null)
                {
                    if (settings.ForceHttps && settings.HttpsProxy != null)
                        request.Proxy = new WebProxy(settings.HttpsProxy);
                    if (!settings.ForceHttps && settings.HttpProxy != null)
                        request.Proxy = new WebProxy(settings.HttpProxy);
                }

                // Two-minute limits that apply to each attempt separately. Timeout covers getting
                // the stream and the response; ReadWriteTimeout covers each read or write.
                request.Timeout = 120 * 1000;
                request.ReadWriteTimeout = 120 * 1000;
                request.ContentType = "multipart/form-data";
                request.Method = "POST";
                // With both buffering and chunking off, the body streams straight to the
                // connection. HttpWebRequest then needs ContentLength set before GetRequestStream.
                request.AllowWriteStreamBuffering = false;
                request.SendChunked = false;
                request.ContentLength = fileData.Length;

                    try
                    {
                        // Each inner catch logs which phase failed and rethrows, so the outer
                        // catch counts the attempt.
                        try
                        {
                            Log.Write($"DiagnosticsUpload::UploadFile: beginning write of {fileData.Length} bytes to the request stream...");
                            using (var stream = request.GetRequestStream())
                            {
                                stream.Write(fileData, 0, fileData.Length);
                            }
                            Log.Write("DiagnosticsUpload::UploadFile: finished write to request stream");
                        }
                        catch (Exception ex)
                        {
                            Log.Write("DiagnosticsUpload::UploadFile: unable to write data buffer to request stream: " + ex.ToString());
                            throw;
                        }

                        try
                        {
                            Log.Write("DiagnosticsUpload::UploadFile: beginning read of response stream...");
                            string result;
                            // GetResponse throws a WebException for error status codes, so those
                            // also lead to another attempt.
                            using (var response = request.GetResponse() as HttpWebResponse)
                            {
                                using (var responseReader = new StreamReader(response.GetResponseStream()))
                                {
                                    // The body is read fully but only its length is logged. Its
                                    // content is not checked, so any response that arrives without
                                    // an exception counts as success.
                                    result = responseReader.ReadToEnd();
                                }
                            }
                            Log.Write($"DiagnosticsUpload::UploadFile: completed read of response stream: {result.Length} bytes");
                        }
                        catch (Exception ex)
                        {
                            Log.Write("DiagnosticsUpload::UploadFile: unable to read response: " + ex.ToString());
                            throw;
                        }

                        // Leaves the retry loop; control then reaches the success dialog after the
                        // lock is released.
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("DiagnosticsUpload::UploadFile: net exception: " + ex.ToString());

                        // That's all, we tried our best
                        if (tryCount == maxTries)
                        {
                            // Reached when the attempt with tryCount 3 fails. Earlier failures go
                            // straight into the next attempt with no delay.
                            Log.Write("DiagnosticsUpload::UploadFile: could not upload file - failed to contact service");

                            try
                            {
                                var app = Application.Current;
                                if (app != null)
                                {
                                    app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                        new ShowFailureDialogDelegate(ShowFailureDialog), "Unable to connect");
                                }
                            }
                            catch
                            {
                            }

                            return;
                        }
                    }
                }
            }

            // Only reached after a successful attempt.
            if (!silent)
            {
                try
                {
                    var app = Application.Current;
                    if (app != null)
                    {
                        // Posted at idle priority, so ShowSuccessDialog runs later on the UI
                        // thread.
                        app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                            new DummyDelegate(ShowSuccessDialog));
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. The main window owns the dialog, and any
        /// exception from showing it is ignored.
        /// </summary>
        private void ShowSuccessDialog()
        {
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    TaskDialog.Show(app.MainWindow,
                        "Diagnostics File Sent",
                        "Meldatec has sent a file that will help support diagnose your issues. Please send an e-mail addressed to support@photos.example with a description of your issue.",
                        "Meldatec");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Typed delegate that lets BeginInvoke pass the message string through to
        /// ShowFailureDialog.
        /// </summary>
        private delegate void ShowFailureDialogDelegate(string message);

        /// <summary>
        /// Runs on the UI thread with the text given to BeginInvoke, for example "Unable to
        /// connect" after the last attempt fails.
        /// </summary>
        private void ShowFailureDialog(string message)
        {
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    TaskDialog.Show(app.MainWindow,
                        "Diagnostics File Not Sent",
                        message,
                        "Meldatec");
                }
            }
            catch
            {
            }
        }
    }
}

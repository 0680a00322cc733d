/*
 * Sends form POSTs and query-string GETs to a fixed API base and downloads files from it, all on
 * background tasks. Post and Get run PostAsync or GetAsync on the thread pool, then switch to the
 * UI dispatcher and pass the result through checkExceptionCode. On a 401 status,
 * checkExceptionCode shows an error box, opens a fresh MainWindow and closes the window given to
 * setWindow; otherwise it calls the caller's callback. Errors raised while sending or reading are
 * caught and returned as a ResponseData with isError and error_info set. The two download
 * overloads write to a local path and report completion, and optionally progress, on the UI
 * thread.
 */
namespace norveren.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows;

    public class HttpController
    {
        /// <summary>
        /// Window that is closed after a 401 result; while setWindow has not been called it stays
        /// null and nothing is closed.
        /// </summary>
        private Window window;

        public HttpController()
        { }

        /// <summary>
        /// A later call replaces the registered window, so only the latest one is closed on a 401.
        /// </summary>
        public void setWindow(Window window)
        {
            this.window = window;
        }

        /// <summary>
        /// Prefix joined in front of every url by the request and download methods, so url
        /// arguments hold only the path; being static and writable, a change affects all instances.
        /// </summary>
        public static string API_BASE = "https://oblerio.cn";

        private ResponseEvent responseEvent;

        /// <summary>
        /// Post and Get invoke this on the UI thread with the finished ResponseData.
        /// </summary>
        public delegate void ResponseEvent(ResponseData responseData);

        public void Post(string url, Dictionary<string, string> post = null, ResponseEvent responseEvent = null)
        {
            if (responseEvent != null)
            {
                this.responseEvent = responseEvent;
            }

            Task.Run(() =>
            {
                var response = PostAsync(url, post);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Every non-401 result reaches the callback, including ones with isError set,
                    // so the callback has to check isError itself.
                    checkExceptionCode(response.Result, () => { responseEvent.Invoke(response.Result); });
                });
            });
        }

        /// <summary>
        /// statusCode is read from the ResponseData, the message text from the msg field of its
        /// parsed JSON, and on 401 the action is skipped.
        /// </summary>
        private void checkExceptionCode(ResponseData responseData, Action action)
        {
            if (responseData.statusCode == 401)
            {
                // Post and Get call this from the UI thread, where Dispatcher.Invoke runs the
                // lambda directly instead of queueing it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    dynamic jsonObj = responseData.jsonObj;

                    HandyControl.Controls.MessageBox.Error(jsonObj.msg.Value);

                    // Opening the new MainWindow before closing the registered one means a window
                    // is still shown when the old one goes away.
                    var mainWindow = new MainWindow();
                    mainWindow.Show();

                    window?.Close();
                });
                return;
            }

            action?.Invoke();
        }

        public void Get(string url, Dictionary<string, string> param = null, ResponseEvent responseEvent = null)
        {
            if (responseEvent != null)
            {
                this.responseEvent = responseEvent;
            }
            Task.Run(() =>
            {
                var response = GetAsync(url, param);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    checkExceptionCode(response.Result, () => { responseEvent.Invoke(response.Result); });
                });
            });
        }

        /// <summary>
        /// GET with no query parameters, so the url is sent as given after the base.
        /// </summary>
        public void Get(string url, ResponseEvent responseEvent = null)
        {
            Get(url, null, responseEvent);
        }

        public async Task<ResponseData> PostAsync(string url, Dictionary<string, string> post)
        {
            ResponseData responseData = new ResponseData();
            try
            {
                using (var client = new HttpClient())
                {
                    // Each call creates and disposes its own HttpClient with a 10-second timeout.
                    client.Timeout = TimeSpan.FromSeconds(10);

                    url = API_BASE + url;
                    if (post == null)
                    {
                        post = new Dictionary<string, string>();
                    }

                    // Each entry becomes one text part named by its key; a null or empty
                    // dictionary still sends an empty multipart body.
                    var formData = new MultipartFormDataContent();
                    foreach (var param in post)
                    {
                        formData.Add(new StringContent(param.Value), param.Key);
                    }
                    var response = client.PostAsync(url, formData).Result;

                    var responseString = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        responseData.parseJson(responseString);
                    }
                    else
                    {
                        responseData.isError = true;
                        // The body is kept for display, e.g. a 404 with reason Not Found and body
                        // {} gives "NotFound - Not Found-{}".
                        responseData.error_info = string.Format("{0} - {1}-{2}", response.StatusCode, response.ReasonPhrase, responseString);
                    }
                }
            }
            catch (Exception e)
            {
                // Timeouts, connection errors and exceptions from parseJson end up here as error
                // text instead of propagating to the caller.
                responseData.isError = true;
                responseData.error_info = e.Message;
            }

            return responseData;
        }

        public async Task<ResponseData> GetAsync(string url, Dictionary<string, string> param = null)
        {
            ResponseData responseData = new ResponseData();
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);

                    url = API_BASE + url;
                    // Keys and values are appended as given, without encoding, and a trailing &
                    // remains: {id: 5, p: 2} turns "/list" into "/list?id=5&p=2&", and an empty
                    // dictionary leaves "/list?".
                    if (param != null)
                    {
                        url += "?";
                        foreach (var data in param)
                        {
                            url += data.Key + "=" + data.Value + "&";
                        }
                    }

                    //伪装 referer
                    client.DefaultRequestHeaders.Add("Referer", "https://oblerio.cn/");

                    var response = client.GetAsync(url).Result;
                    var responseString = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        responseData.parseJson(responseString);
                    }
                    else
                    {
                        responseData.isError = true;
                        responseData.error_info = string.Format("{0} - {1}-{2}", response.StatusCode, response.ReasonPhrase, responseString);
                    }
                }
            }
            catch (Exception e)
            {
                responseData.isError = true;
                responseData.error_info = e.Message;
            }

            return responseData;
        }

        /// <summary>
        /// Downloads the whole file with WebClient on a worker thread; a failure anywhere in the
        /// try, including creating the directory, is shown in a message box.
        /// </summary>
        public void download(string url, string savePath, Action action)
        {
            Task.Run(() =>
            {
                url = API_BASE + url;

                Trace.WriteLine("下载地址:" + url);
                using (WebClient client = new WebClient())
                {
                    try
                    {
                        //创建下载的保存目录
                        string dirName = Directory.GetParent(savePath).FullName;
                        // DownloadFile does not create missing folders, so the parent of savePath
                        // is made first.
                        if (!Directory.Exists(dirName))
                        {
                            Directory.CreateDirectory(dirName);
                        }

                        //伪装 referer
                        client.Headers.Add("Referer", "https://oblerio.cn/");

                        client.DownloadFile(url, savePath);
                        // The completion action runs on the UI thread and only after the whole
                        // file was written. On error it is not called, and the message is shown
                        // on the UI thread and traced instead.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            action?.Invoke();
                        }
                   );
                    }
                    catch (Exception e)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            HandyControl.Controls.MessageBox.Error(e.Message);
                        });
                        Trace.WriteLine(e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Streams the response to savePath in 4096-byte chunks and reports (percent, done) on the
        /// UI thread; errors fault the task and are handled by the continuation at the end.
        /// </summary>
        public void download(string url, string savePath, Action<double, bool> action)
        {
            Task.Run(() =>
            {
                url = API_BASE + url;

                Trace.WriteLine("下载地址:" + url);

                //创建下载的保存目录
                string dirName = Directory.GetParent(savePath).FullName;
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                // ResponseHeadersRead returns once headers arrive, so the body is read from the
                // stream chunk by chunk instead of being buffered whole.
                using (HttpClient httpClient = new HttpClient())
                using (HttpResponseMessage response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    // A failure status throws here, before the file is opened, so no progress
                    // callback runs and the message is shown instead.
                    response.EnsureSuccessStatusCode();

                    using (Stream contentStream = response.Content.ReadAsStreamAsync().Result)
                    {
                        // -1 marks a missing Content-Length, in which case no per-chunk progress
                        // is reported.
                        long contentLength = response.Content.Headers.ContentLength ?? -1;
                        long totalBytesRead = 0;
                        byte[] buffer = new byte[4096];

                        //定义进度
                        double progress = 0;

                        using (FileStream fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int bytesRead;
                            do
                            {
                                bytesRead = contentStream.Read(buffer, 0, buffer.Length);
                                if (bytesRead > 0)
                                {
                                    fileStream.Write(buffer, 0, bytesRead);
                                    totalBytesRead += bytesRead;

                                    if (contentLength > 0)
                                    {
                                        // With length 10000 and chunks of 4096, 4096 and 1808
                                        // bytes, progress goes 40.96, 81.92, then 100.
                                        progress = (totalBytesRead / (double)contentLength) * 100;
                                        // Invoke waits for the UI thread, so the callback sees the
                                        // value just computed and the next chunk is read only
                                        // after it returns.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            action?.Invoke(progress, false);
                                        });

                                        Console.WriteLine($"下载进度：{progress:F2}%");
                                    }
                                }
                                else
                                {
                                    // The final Read returning 0 triggers one (100, false) report
                                    // before the loop ends, also when no length was known.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        action?.Invoke(100, false);
                                    });
                                }
                            } while (bytesRead > 0);
                        }


                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The done flag is true when per-chunk progress reached 100, or when
                            // the server sent no Content-Length and the stream was read to its end.
                            if (progress >= 100 || contentLength < 0)
                            {
                                action?.Invoke(100, true);
                            }
                            else
                            {
                                // A known length that was not fully received, e.g. 8192 of 10000
                                // bytes, ends with (100, false).
                                action?.Invoke(100, false);
                            }
                        });
                    }
                }
            }).ContinueWith(t =>
            {
                // A failure status or a network error ends the download: its message is traced
                // and shown on the UI thread.
                string message = t.Exception.GetBaseException().Message;
                // GetBaseException unwraps the task's AggregateException to the innermost error,
                // such as the HttpRequestException thrown by EnsureSuccessStatusCode.
                Trace.WriteLine(message);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    HandyControl.Controls.MessageBox.Error(message);
                });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

    }
}

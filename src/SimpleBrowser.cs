/*
 * Captures an OpenID Connect sign-in redirect on a loopback port. The constructor probes a port
 * range for one it can bind and builds the closing HTML page. InvokeAsync then listens on that
 * address, opens the start URL in the system browser and waits. ListenerCallback handles each
 * incoming request: a request with a query string is saved and answered with a redirect to the
 * bare address, and a request without one gets the HTML page and signals resultAvailable. The
 * query string saved by the callback is what InvokeAsync returns.
 */
using IdentityModel.OidcClient.Browser;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Int.BELTALIA.SiteManagement.Client
{
    public class SimpleBrowser : IBrowser
    {
        // resources
        private readonly string redirectUri;
        /// <summary>
        /// Built once in the constructor from htmlTemplate: {0} is the heading message, {1} the app
        /// name shown above it and {2} the company name shown below it.
        /// </summary>
        private readonly string htmlContent;
        // sync
        private AutoResetEvent resultAvailable;
        // data
        private string queryStringResult;
        // HTML response string
        private const string htmlTemplate = "<html><body>" +
                                                "<div style=\"width:100%\">" +
                                                    "<div style=\"margin-top:2em; font-weight: bold; font-size:x-small; text-align: center; background:lightgrey\"><span style=\"margin: 1px; padding:3px; border:1px solid #69899F; color:blue;\">{1}</span></div>" +
                                                    "<div style=\"margin-top:2em; text-align: center;\"><h2>{0}</h2></div>" +
                                                    "<div style=\"margin-top:2em; font-weight: bold; font-size:x-small; text-align: center; background:lightgrey\"><span style=\"margin: 1px; padding:3px; border:1px solid #69899F; color:green;\">{2}</span></div>" +
                                                "</div>" +
                                            "</body></html>";

        private string CheckListenerPorts(ushort portLow, ushort portHi)
        {
            string tempUri = string.Empty;
            // Equal bounds are also rejected, so an accepted range always spans at least two
            // ports.
            if (portLow >= portHi)
                throw new ArgumentException("portHi must not be less than portLow");
            if (!HttpListener.IsSupported)
            {
                Console.WriteLine("Windows XP SP2 or Server 2003 is required to use the HttpListener class.");
                throw new NotSupportedException("Windows XP SP2 or Server 2003 is required to use the HttpListener class.");
            }

            // The loop never steps past portHi, because on that port it either breaks or rethrows,
            // so the ushort never wraps at 65535.
            for (ushort currentPort = portLow; currentPort <= portHi; currentPort++)
            {
                try
                {
                    // check for port availability
                    tempUri = string.Format("http://127.0.0.1:{0}/", currentPort);
                    HttpListener httpListener = new HttpListener();
                    httpListener.Prefixes.Add(tempUri);
                    httpListener.Start();
                    httpListener.Close();
                    break;
                }
                catch (HttpListenerException e)
                {
                    Console.WriteLine(string.Format("port {0} is not available, trying next", currentPort));
                    if (currentPort < portHi)
                        continue;
                    else
                        throw e;
                }
            }
            // Created here so that both constructors get it. ListenerCallback sets it once the
            // closing page is sent, and the last wait in InvokeAsync consumes that signal.
            resultAvailable = new AutoResetEvent(false);
            return tempUri;
        }

        public SimpleBrowser(ushort portLow, ushort portHi)
        {
            redirectUri = CheckListenerPorts(portLow, portHi);
            htmlContent = string.Format(htmlTemplate, "You can now close the browser and return to the application", "DLS", "ExampleCo");
        }

        public SimpleBrowser(ushort portLow, ushort portHi, string htmlContentForUserMessage, string appName, string companyName)
        {
            redirectUri = CheckListenerPorts(portLow, portHi);
            htmlContent = string.Format(htmlTemplate, htmlContentForUserMessage, appName, companyName);
        }
        public string RedirectUri
        {
            get
            {
                return redirectUri.Remove(redirectUri.Length - 1);
            }
        }
        /// <summary>
        /// Two contexts are requested because the flow takes two hits: the redirect with the query
        /// string, then the follow-up request that gets the closing page. Only the first wait has
        /// no time limit, so an abandoned sign-in waits until the caller cancels the token.
        /// </summary>
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            HttpListener httpListener = new HttpListener();
            // Cleared so that the catch block below can tell whether this call has already
            // captured a redirect.
            queryStringResult = null;
            try
            {
                httpListener.Prefixes.Add(redirectUri);
                httpListener.Start();
                Console.WriteLine("Listening...");
                //// start context
                var ar = httpListener.BeginGetContext(new AsyncCallback(ListenerCallback), httpListener);
                var ar2 = httpListener.BeginGetContext(new AsyncCallback(ListenerCallback), httpListener);

                // execute new process
                var psi = new ProcessStartInfo(options.StartUrl) { UseShellExecute = true };
                // With UseShellExecute, the start URL is opened by the system's default handler
                // for it.
                Process.Start(psi);
                Console.WriteLine("Waiting for request to be processed asyncronously. 1");
                await WaitHandleAsTask(ar.AsyncWaitHandle, Timeout.InfiniteTimeSpan, cancellationToken);
                Console.WriteLine("Request processed asyncronously. 1");
                Console.WriteLine("Waiting for request to be processed asyncronously. 2");
                //// have to check for the second callback because apparently only the second one provides access to anything of value
                await WaitHandleAsTask(ar2.AsyncWaitHandle, new TimeSpan(0, 0, 1), cancellationToken);
                Console.WriteLine("Request processed asyncronously. 2");
                // This wait is what shows that the closing page was sent. If it or the one-second
                // wait before it runs out, a TaskCanceledException goes to the catch block below.
                await WaitHandleAsTask(resultAvailable, new TimeSpan(0, 0, 1), cancellationToken);
                Console.WriteLine("result available");
                return new BrowserResult { Response = queryStringResult, ResultType = BrowserResultType.Success };
            }
            catch (TaskCanceledException ex)
            {
                // a redirect already captured is the sign-in's answer, even if the closing page came late
                if (queryStringResult != null) return new BrowserResult { Response = queryStringResult, ResultType = BrowserResultType.Success };
                // Reached when the token was cancelled, or a wait ran out, before any request with
                // a query string arrived.
                return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = ex.Message };
            }
            catch (Exception ex)
            {
                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
            }
            finally
            {
                // Closing the listener also ends any context still pending, so the port stops
                // listening when this call returns.
                httpListener.Close();
            }
        }
        /// <summary>
        /// Adapts a WaitHandle to a Task: a signal completes it, a timeout or the token cancels it. The
        /// wait is registered to run once, and it is unregistered when the task finishes.
        /// </summary>
        private static Task WaitHandleAsTask(WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<object>();
            // Token cancellation and a timeout both end in TrySetCanceled, so an awaiting caller
            // sees TaskCanceledException either way. The Try forms turn whichever fires second
            // into a no-op.
            var cancellation = cancellationToken.Register(() => tcs.TrySetCanceled());
            var registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) =>
            {
                var localTcs = (TaskCompletionSource<object>)state;
                if (timedOut)
                {
                    localTcs.TrySetCanceled();
                }
                else
                {
                    localTcs.TrySetResult(null);
                }
            }, tcs, timeout, true);
            // Runs on every kind of completion, so the thread-pool wait and the token registration
            // are released whether the handle signalled, timed out or was cancelled.
            tcs.Task.ContinueWith((_, state) => { ((RegisteredWaitHandle)state).Unregister(null); cancellation.Dispose(); }, registration, TaskScheduler.Default);
            return tcs.Task;
        }

        public void ListenerCallback(IAsyncResult result)
        {
            Console.WriteLine("ListenerCallback start");
            var httpListener = (HttpListener)result.AsyncState;
            // Call EndGetContext to complete the asynchronous operation.
            HttpListenerContext context = httpListener.EndGetContext(result);
            HttpListenerRequest request = context.Request;

            // Obtain a response object.
            HttpListenerResponse response = context.Response;

            // A request with query keys is the sign-in redirect. A request without them is the
            // follow-up produced by the redirect below.
            if (request.QueryString.HasKeys())
            {
                Console.WriteLine("ListenerCallback querystring has keys, saving and attempting redirect");
                // RawUrl keeps its original encoding; for example, "/?code=abc&state=xyz" is
                // stored as "?code=abc&state=xyz".
                queryStringResult = request.RawUrl.Remove(0, 1);
                // for some reason the framework prefixes a '/' to the resulting url so we remove it to make it like the startUrl
                request.QueryString.Clear();
                response.RedirectLocation = redirectUri;
                // Redirecting to the bare listener address makes the browser send a second request
                // with no query, and the other pending context answers that request with the HTML
                // page.
                response.Redirect(redirectUri);
                response.OutputStream.Close();
            }
            else
            {
                Console.WriteLine("ListenerCallback querystring has no keys, we are done");
                // fill output stream with success html
                var htmlAsBytes = Encoding.UTF8.GetBytes(htmlContent);
                response.ContentLength64 = htmlAsBytes.Length;
                var output = response.OutputStream;
                output.Write(htmlAsBytes, 0, htmlAsBytes.Length);
                output.Close();
                Console.WriteLine("ListenerCallback about to set result available");
                // Signalled only after the page is written and its stream closed, which lets
                // InvokeAsync return and close the listener.
                resultAvailable.Set();
            }
            Console.WriteLine("ListenerCallback end");
        }
    }
}

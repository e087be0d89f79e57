/*
 * Talks to the host over HTTP in two steps. WCRequestInit sends a GET, optionally authenticated,
 * to fetch the next request. It packs the answer, a retry signal or an "Error" marker into a new
 * ConnectionEvent, which ConnectionItem then inspects. WCResponsePost takes a processed event,
 * turns its response or error text into a JSON body and posts it to the address the first step
 * returned. It hands back the host's repeat flag and state. Both methods catch failures, log them
 * through WCEventLog and return their result object.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Pelvetro.WebConnector.Infrastructure.Contracts;

namespace Pelvetro.WebConnector.Infrastructure
{
    /// <summary>
    /// Routines to handle communication with host server
    /// </summary>
    internal static class HttpClients
    {
        /// <summary>
        /// HttpClient object available for inbound host request communication
        /// </summary>
        public static readonly HttpClient RequestHttpClient;

        /// <summary>
        /// HttpClient object available for outbound host response communication
        /// </summary>
        public static readonly HttpClient ResponseHttpClient;

        /// <summary>
        /// Static constructor
        /// </summary>
        static HttpClients()
        {
            // Both clients are created once and shared by every connection, so concurrent timers
            // send over the same two instances: one fetches requests, the other posts results.
            RequestHttpClient = new HttpClient();
            ResponseHttpClient = new HttpClient();
        }

        /// <summary>
        /// Returns a ConnectionEvent on every path, but fills only QBXMLRequest here, plus
        /// ResponseURI on a normal answer; the caller fills in the rest from its connection.
        /// </summary>
        public static async Task<ConnectionEvent> WCRequestInit(string connName, string requestURI, string providerId, string credentialA, SecureString credentialB, string hostState, bool useWindowsLog)
        {
            var evt = new ConnectionEvent();
            var errmsg = "Host unreachable";
            // Stays zero unless a response arrives, so the HttpRequestException handler can tell a
            // failing HTTP status from a host that could not be reached.
            int statusCode = 0;

            try
            {
                // submit communication request for new connection
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestURI + "?id=" + Uri.EscapeDataString(providerId ?? "") + "&state=" + Uri.EscapeDataString(hostState ?? "")))
                {
                    // Basic authentication is added only when a user name is given; the header
                    // value is the Base64 of the UTF-8 text name:password, so user "a" with
                    // password "b" sends the Base64 of "a:b".
                    if (!string.IsNullOrWhiteSpace(credentialA))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(credentialA + ":" + new NetworkCredential(string.Empty, credentialB).Password);
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
                        // Clears the plain-text credential bytes as soon as they are encoded, so
                        // the password does not stay in this array.
                        Array.Clear(bytes, 0, bytes.Length);
                    }

                    var response = await HttpClients.RequestHttpClient.SendAsync(requestMessage);
                    // Recorded before EnsureSuccessStatusCode, because a 4xx or 5xx reply makes
                    // that call throw and the code is still needed for the error message.
                    statusCode = (int)response.StatusCode;
                    response.EnsureSuccessStatusCode();

                    // check response content; emtpy qbxmlrqst and try again integer indicates host wants to specify next comms time, tryagain integer greater than zero indicates to repeat in x minutes
                    var msgIn = JsonConvert.DeserializeObject<WCRequest>(await response.Content.ReadAsStringAsync());
                    // A blank request with tryAgainIn above zero is a retry signal: tryAgainIn 15
                    // becomes "ResetTimer:15", which ConnectionItem parses into a retry in 15
                    // minutes instead of XML to process.
                    if (string.IsNullOrWhiteSpace(msgIn.qbXMLRequest) && msgIn.tryAgainIn > 0)
                    {
                        evt.QBXMLRequest = "ResetTimer:" + msgIn.tryAgainIn.ToString();
                    }
                    else
                    {
                        // Any other answer passes the request, possibly blank, and the post-back
                        // address through. With a blank request, tryAgainIn of zero or less, and
                        // both the address and data file present, ConnectionItem logs that no
                        // processing was requested.
                        evt.QBXMLRequest = msgIn.qbXMLRequest;
                        evt.ResponseURI = msgIn.postURL;
                    }
                }
            }
            catch (HttpRequestException hrex)
            {
                // A 503 reply, for example, logs "Failed to initiate communication: status code
                // 503", while a failure to connect logs the exception's own message.
                if (statusCode > 0)
                {
                    errmsg = "status code " + statusCode.ToString();
                }
                else
                {
                    errmsg = hrex.Message;
                }

                WCEventLog.LogEvent(connName, "Error", "Failed to initiate communication: " + errmsg, useWindowsLog);
                // ConnectionItem compares against this "Error" marker to log a failed
                // communication rather than treat the text as XML.
                evt.QBXMLRequest = "Error";
            }
            catch (Exception ex)
            {
                WCEventLog.LogEvent(connName, "Error", "HttpClient error (initiate communication): " + ex.Message, useWindowsLog);
                evt.QBXMLRequest = "Error";
            }

            return evt;
        }

        /// <summary>
        /// Send and host failures are logged, not thrown, and ResponseResult comes back with
        /// whatever was set before the failure, such as StatusCode.
        /// </summary>
        public static async Task<ResponseResult> WCResponsePost(ConnectionEvent evt, bool useWindowsLog)
        {
            var ret = new ResponseResult();
            var errmsg = "Host unreachable";

            try
            {
                // check format of [input] xml - if it has an error then reformat for host
                string errSigPrefix = "Processing exception: ";
                string[] errComponents;
                var msgOut = new WCResponse();
                // Response text of the form "Processing exception: code|message" is sent as an
                // error with an empty qbXMLResponse. "Processing exception: E1|File locked" gives
                // errorCode "E1" and errorMsg "File locked". The bare prefix with nothing after it
                // is sent as a normal response.
                if (evt.QBXMLResponse.StartsWith(errSigPrefix) && evt.QBXMLResponse.Length > errSigPrefix.Length)
                {
                    msgOut.qbXMLResponse = string.Empty;
                    errComponents = evt.QBXMLResponse.Substring(errSigPrefix.Length).Split('|');
                    // Any other number of parts, such as a message that itself contains '|', falls
                    // back to the generic code and "Unspecified".
                    if (errComponents.Length == 2)
                    {
                        msgOut.errorCode = errComponents[0];
                        msgOut.errorMsg = errComponents[1];
                    }
                    else
                    {
                        msgOut.errorCode = "0x80004005";  // Unspecific failure (Access Denied)
                        msgOut.errorMsg = "Unspecified";
                    }
                }
                else
                {
                    msgOut.qbXMLResponse = evt.QBXMLResponse;
                    msgOut.errorCode = string.Empty;
                    msgOut.errorMsg = string.Empty;
                }

                // The provider id goes into every body, whether it carries a result or an error.
                msgOut.connectorId = evt.ProviderId;

                var postContent = new StringContent(JsonConvert.SerializeObject(msgOut), UnicodeEncoding.UTF8, "application/json");

                // post back result as json message
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, evt.ResponseURI))
                {
                    requestMessage.Content = postContent;
                    if (!string.IsNullOrWhiteSpace(evt.CredentialA))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(evt.CredentialA + ":" + new NetworkCredential(string.Empty, evt.CredentialB).Password);
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
                        Array.Clear(bytes, 0, bytes.Length);
                    }

                    // HttpClient object is thread safe for concurrent requests
                    var response = await ResponseHttpClient.SendAsync(requestMessage);
                    // Set before EnsureSuccessStatusCode so the catch can still report, for
                    // example, "Status code 500".
                    ret.StatusCode = (int)response.StatusCode;
                    response.EnsureSuccessStatusCode();

                    // check response content; repeatCommunication true key indicates to repeat communication
                    var resp = JsonConvert.DeserializeObject<HostResponse>(await response.Content.ReadAsStringAsync());
                    // An empty reply body deserializes to null, in which case RepeatComms and
                    // HostState keep their defaults.
                    if (resp != null)
                    {
                        ret.RepeatComms = resp.repeatCommunication;
                        ret.HostState = resp.state;
                    }
                }
            }
            catch (HttpRequestException hrex)
            {
                if (ret.StatusCode > 0)
                {
                    errmsg = "Status code " + ret.StatusCode.ToString();
                }
                else
                {
                    errmsg = hrex.Message;
                }

                WCEventLog.LogEvent(evt.ConnectionName, "Error", "Failed to post result: " + errmsg, useWindowsLog);
            }
            catch (Exception ex)
            {
                WCEventLog.LogEvent(evt.ConnectionName, "Error", "HttpClient error posting result: " + ex.Message, useWindowsLog);
            }

            return ret;
        }
    }
}

/*
 * Hosts the named pipe that ClientPipe connects to and answers its requests. The constructor
 * starts ListenLoopAsync, which creates one secured server instance at a time, waits for a client
 * and hands the connection to HandleClientAsync before creating the next, so clients are served
 * concurrently. Each handler checks the client process, then reads JSON request lines, routes each
 * through ProcessMessage by Path and writes back one JSON line carrying the same Id. Stop ends the
 * listen loop, but handlers already running do not watch the token.
 */
using AgentLibrary.ApplicationData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace AgentLibrary.utils
{
    public class ServerPipe
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ServerPipe()
        {
            Task.Run(() => ListenLoopAsync(_cts.Token));
        }
        public void Stop() => _cts.Cancel();

        //Pipe Security Configuration
        private PipeSecurity CreatePipeSecurity()
        {
            var ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return ps;
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream pipeStream = null;
                try
                {
                    var security = CreatePipeSecurity();
                    pipeStream = NamedPipeFactory.CreateServer("PAM360AgentEveryonePipe", security);
                    // Cancellation raises OperationCanceledException here; the first catch
                    // disposes the instance and leaves the loop.
                    await pipeStream.WaitForConnectionAsync(token).ConfigureAwait(false);
                    // The handler owns the stream from here on, and the loop goes straight back to
                    // create the next instance.
                    _ = Task.Run(() => HandleClientAsync(pipeStream), token);
                }
                catch (OperationCanceledException) { pipeStream?.Dispose(); break; }
                catch (Exception ex)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "[ServerPipe] Listen loop error: " + ex.Message);
                    // After any other failure, the instance is discarded and the loop retries at
                    // once.
                    pipeStream?.Dispose();
                }
            }
        }

        private async Task HandleClientAsync(NamedPipeServerStream pipeStream)
        {
            try
            {
                // A connection rejected by this check is closed before any message is read.
                if (!NamedPipeCommonUtils.IsClientLocalEvdezaProcess(pipeStream))
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "[ServerPipe] Client process validation failed. Closing connection.");
                    pipeStream.Disconnect();
                    pipeStream.Dispose();
                    return;
                }

                using (pipeStream)
                using (var reader = new StreamReader(pipeStream, System.Text.Encoding.UTF8, false, 4096, leaveOpen: true))
                using (StreamWriter writer = new StreamWriter(pipeStream, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true })
                {
                    // Requests on one connection are handled strictly in order: the next line is
                    // read only after the previous response has been written.
                    while (pipeStream.IsConnected)
                    {
                        string requestMessage = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (requestMessage == null) break;
                        PipeDTO request = null;
                        try
                        {
                            request = JsonConvert.DeserializeObject<PipeDTO>(requestMessage);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "[ServerPipe] Malformed JSON discarded: " + ex.Message);
                            // The client skips bad lines, but here malformed JSON ends the whole
                            // connection.
                            break;
                        }
                        // A message without an Id, or one marked as a response, also ends the
                        // connection.
                        if (request == null || string.IsNullOrEmpty(request.Id) || !request.IsRequest)
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "[ServerPipe] Invalid message structure. Closing connection.");
                            break;
                        }
                        var responseMessage = await ProcessMessage(request).ConfigureAwait(false);
                        var json = JsonConvert.SerializeObject(responseMessage);
                        await writer.WriteLineAsync(json).ConfigureAwait(false);
                        await writer.FlushAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "[ServerPipe] Client handler error: " + ex.Message);
                try { pipeStream?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Always returns a response. Status is true only when a matched branch finishes. Message
        /// is empty on success and otherwise holds either the default text or the server's message,
        /// and data holds any details. A path that matches no branch yields status false with the
        /// default message.
        /// </summary>
        private async Task<PipeDTO> ProcessMessage(PipeDTO message)
        {
            bool responseStatus = false;
            string responseMessage = "exception occurred while processing the request in agent service";
            JObject responseData = new JObject();

            try
            {
                if (message.Path == "/sspe-configuration")
                {
                    // The body must be a JSON object; a parse failure falls into the catch and
                    // yields status false.
                    JObject bodyJson = JObject.Parse(message.Body);
                    string applicationName = bodyJson["applicationName"]?.ToString();
                    string reason = bodyJson["reason"]?.ToString();
                    string exeName = bodyJson["exeName"]?.ToString();
                    string hashValue = bodyJson["hashValue"]?.ToString();
                    string loggedinuser = bodyJson["loggedinuser"]?.ToString();

                    KeyValuePair<bool, string> authToken = RegistryUtils.GetAuthtokenFromRegistry();
                    PmpSdk.PMPResponse serverResponse = ServerUtilsWithJSONResponse.GetSSPEConfiguration(authToken.Value, AgentDetails.AgentID, reason, exeName, hashValue, loggedinuser);

                    if (serverResponse == null)
                        throw new NullReferenceException("serverResponse is null");

                    // Before throwing, the elevation status is reported with code "1" and the
                    // server's message, and that message, not the default text, is what reaches
                    // the client.
                    if (!serverResponse.IsSuccess)
                    {
                        ServerUtils.updateApplicationElevationStatus(null, "1", applicationName, serverResponse.Message, authToken.Value);
                        responseMessage = serverResponse.Message;
                        throw new Exception("server response failed");
                    }

                    responseStatus = true;
                    // The cast requires details to be a JSON object; anything else throws, and the
                    // reply reports failure.
                    responseData["details"] = (JObject)serverResponse.details;
                }
                else if (message.Path == "/sspe-update")
                {
                    JObject bodyJson = JObject.Parse(message.Body);
                    // updateDetails is null when the field is absent or is not an object, and it
                    // is passed on as is.
                    JObject updateDetails = bodyJson["updateDetails"] as JObject;
                    KeyValuePair<bool, string> authToken = RegistryUtils.GetAuthtokenFromRegistry();
                    // Success is reported as soon as UpdateJobStatus returns; its result is not
                    // inspected.
                    ServerUtilsWithJSONResponse.UpdateJobStatus(authToken.Value, AgentDetails.AgentID, "completeServiceAccountResetJob", updateDetails);
                    responseStatus = true;
                }
                else if (message.Path == "/elevate-key")
                {
                    KeyValuePair<bool, string> authToken = RegistryUtils.GetAuthtokenFromRegistry();
                    // Returns the token value from the registry without checking the success flag
                    // of that read.
                    responseData["details"] = authToken.Value;
                    responseStatus = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "[ServerPipe] Error processing message: " + ex.Message);
            }
            // Echoing the request Id lets the client's read loop match the reply, and IsRequest
            // false makes the client accept it as a response.
            return new PipeDTO
            {
                Id = message.Id,
                IsRequest = false,
                Path = message.Path,
                Body = new JObject
                {
                    { "status", responseStatus },
                    { "message", responseStatus ? "" : responseMessage },
                    { "data", responseData }
                }.ToString()
            };
        }
    }
}

/*
 * Serves PKCS#11 token requests from a parent process over standard input and output, one JSON
 * message per line. Main checks the marker and parent arguments, starts a monitor that exits once
 * the parent is gone, and passes each line to HandleLine, which dispatches on the request type. At
 * most one PKCS11Session lives in a static field: open-session replaces it, get-certificate and
 * sign use it, and shutdown or end of input disposes it. While a request runs, a PIN prompt writes
 * a pin-request and reads stdin until the matching pin-response arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Net.Pkcs11Interop.Common;

namespace ViscosityTokenHelper
{
    internal static class Program
    {
        /// <summary>
        /// Without this argument Main exits with code 1 before reading any input.
        /// </summary>
        private const string helperMarker = "--viscosity-token-helper";
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Shared by the main loop and RequestPin, which reads the parent's PIN answers from the
        /// same stream partway through a request.
        /// </summary>
        private static StreamReader reader;
        private static StreamWriter writer;
        /// <summary>
        /// The one open token session; null until an open-session finds a certificate.
        /// </summary>
        private static PKCS11Session session;

        private static int Main(string[] args)
        {
            try
            {
                if (!HasArgument(args, helperMarker))
                    return 1;

                string parentPidText;
                string parentStartTimeText;
                // Both parent arguments must be present and numeric, else the exit code is 1; the
                // start time is compared with the parent's UTC start ticks.
                if (!TryGetArgument(args, "--parent-pid", out parentPidText) ||
                    !TryGetArgument(args, "--parent-start-time", out parentStartTimeText) ||
                    !int.TryParse(parentPidText, out int parentPid) ||
                    !long.TryParse(parentStartTimeText, out long parentStartTime))
                    return 1;

                StartParentMonitor(parentPid, parentStartTime);

                reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                // AutoFlush sends each message at once, which the parent needs in order to answer
                // a pin-request while this side waits.
                writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

                string line;
                // Ends at end of input, or when HandleLine returns false after shutdown.
                while ((line = reader.ReadLine()) != null)
                {
                    if (!HandleLine(line))
                        break;
                }

                DisposeSession();
                return 0;
            }
            catch (Exception e)
            {
                // Unexpected errors, such as a failed write to the parent, go to stderr and end
                // the process with code 1.
                try
                {
                    Console.Error.WriteLine(e.ToString());
                }
                catch (Exception)
                {
                    // Nothing useful to do if the parent also closed stderr.
                }
                DisposeSession();
                return 1;
            }
        }

        /// <summary>
        /// Returns false only for shutdown. The line is first read as an envelope so a failure in
        /// the full parse or in a handler can still be answered with the request's id; a line that
        /// is not valid JSON gets an error reply with id 0. A Pkcs11Exception reply also names the
        /// PKCS#11 return value.
        /// </summary>
        private static bool HandleLine(string line)
        {
            int requestId = 0;
            try
            {
                TokenHelperEnvelope envelope = JsonSerializer.Deserialize<TokenHelperEnvelope>(line, jsonOptions);
                // A line holding the JSON literal null is ignored without a reply.
                if (envelope == null)
                    return true;

                requestId = envelope.Id;
                TokenHelperRequest request = JsonSerializer.Deserialize<TokenHelperRequest>(line, jsonOptions);

                switch (request.Type)
                {
                    case "hello":
                        SendResponse(new TokenHelperResponse { Id = request.Id, Type = "response", Ok = true });
                        return true;
                    case "list-certificates":
                        HandleListCertificates(request);
                        return true;
                    case "open-session":
                        HandleOpenSession(request);
                        return true;
                    case "get-certificate":
                        HandleGetCertificate(request);
                        return true;
                    case "sign":
                        HandleSign(request);
                        return true;
                    case "shutdown":
                        DisposeSession();
                        SendResponse(new TokenHelperResponse { Id = request.Id, Type = "response", Ok = true });
                        return false;
                    default:
                        SendResponse(new TokenHelperResponse { Id = request.Id, Type = "response", Ok = false, Message = "Unknown helper request." });
                        return true;
                }
            }
            catch (Pkcs11Exception e)
            {
                SendError(requestId, e.Message, e.RV.ToString());
            }
            catch (Exception e)
            {
                SendError(requestId, e.Message);
            }

            return true;
        }

        private static void HandleListCertificates(TokenHelperRequest request)
        {
            List<string> logs = new List<string>();
            List<TokenCertificateInfo> certificates = HelperPkcs11.GetCertificateList(request.Providers ?? new List<TokenProviderInfo>(), CreatePasswordCallback(request.Id), logs);
            SendResponse(new TokenHelperResponse
            {
                Id = request.Id,
                Type = "response",
                Ok = true,
                Certificates = certificates,
                Logs = logs
            });
        }

        /// <summary>
        /// The previous session is disposed even if the new search finds nothing; Ok is true either
        /// way and Found tells whether a session now exists.
        /// </summary>
        private static void HandleOpenSession(TokenHelperRequest request)
        {
            DisposeSession();
            List<string> logs = new List<string>();
            session = HelperPkcs11.FindPKCS11Session(request.Providers ?? new List<TokenProviderInfo>(), request.Pkcs11Id, CreatePasswordCallback(request.Id), request.PinCacheSeconds, logs);

            SendResponse(new TokenHelperResponse
            {
                Id = request.Id,
                Type = "response",
                Ok = true,
                Found = session != null,
                ProviderPath = session?.ProviderPath,
                Logs = logs
            });
        }

        private static void HandleGetCertificate(TokenHelperRequest request)
        {
            // Without an open session the reply is Ok with Found false, not an error; HandleSign
            // answers Signed false the same way.
            if (session == null)
            {
                SendResponse(new TokenHelperResponse { Id = request.Id, Type = "response", Ok = true, Found = false });
                return;
            }

            // Replaced on each request so any PIN prompt during this call carries this request's
            // id.
            session.PasswordCallback = CreatePasswordCallback(request.Id);
            bool found = session.GetCertificate(out byte[] certificate);
            SendResponse(new TokenHelperResponse
            {
                Id = request.Id,
                Type = "response",
                Ok = true,
                Found = found,
                Certificate = found ? Convert.ToBase64String(certificate) : null
            });
        }

        private static void HandleSign(TokenHelperRequest request)
        {
            if (session == null)
            {
                SendResponse(new TokenHelperResponse { Id = request.Id, Type = "response", Ok = true, Signed = false });
                return;
            }

            session.PasswordCallback = CreatePasswordCallback(request.Id);
            // Malformed base64 throws FormatException, which HandleLine turns into an error reply.
            byte[] data = Convert.FromBase64String(request.Data);
            bool signed = session.Sign(data, out string signature, request.PaddingAlgorithm, request.HashAlgorithm, request.SaltLength, request.Retry);
            SendResponse(new TokenHelperResponse
            {
                Id = request.Id,
                Type = "response",
                Ok = true,
                Signed = signed,
                Signature = signature
            });
        }

        /// <summary>
        /// Binds the request id into the callback handed to HelperPkcs11, which knows nothing of
        /// the protocol.
        /// </summary>
        private static HelperPkcs11.PasswordCallbackDelegate CreatePasswordCallback(int requestId)
        {
            return (tokenName, error, disconnectOnCancel) =>
            {
                return RequestPin(requestId, tokenName, error, disconnectOnCancel);
            };
        }

        /// <summary>
        /// Blocks the request until the parent answers. Lines with another id or type are read and
        /// dropped, not queued, and a line that is not valid JSON throws out of the callback. End
        /// of input returns null, which LogonInteractive treats as cancel.
        /// </summary>
        private static string RequestPin(int requestId, string tokenName, string error, bool disconnectOnCancel)
        {
            SendResponse(new TokenPinRequest
            {
                Id = requestId,
                Type = "pin-request",
                TokenName = tokenName,
                Error = error,
                DisconnectOnCancel = disconnectOnCancel
            });

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                TokenHelperEnvelope envelope = JsonSerializer.Deserialize<TokenHelperEnvelope>(line, jsonOptions);
                if (envelope != null && envelope.Id == requestId && envelope.Type == "pin-response")
                {
                    TokenPinResponse response = JsonSerializer.Deserialize<TokenPinResponse>(line, jsonOptions);
                    return response.Pin;
                }
            }

            return null;
        }

        private static void SendError(int requestId, string message, string pkcs11ReturnValue = null)
        {
            SendResponse(new TokenHelperResponse
            {
                Id = requestId,
                Type = "response",
                Ok = false,
                Message = message,
                Pkcs11ReturnValue = pkcs11ReturnValue
            });
        }

        /// <summary>
        /// Each message must be one line; the serializer escapes newlines inside strings, and any
        /// raw CR or LF left would split the message, so it is rejected.
        /// </summary>
        private static void SendResponse(object message)
        {
            string line = JsonSerializer.Serialize(message, message.GetType(), jsonOptions);
            if (line.IndexOf('\r') >= 0 || line.IndexOf('\n') >= 0)
                throw new InvalidOperationException("Helper protocol payload contained a newline.");

            writer.WriteLine(line);
        }

        /// <summary>
        /// The field is cleared even if Dispose throws, so later requests see no session.
        /// </summary>
        private static void DisposeSession()
        {
            try
            {
                session?.Dispose();
            }
            catch (Exception)
            {
                // Dispose from a vendor module can still throw during shutdown.
            }
            session = null;
        }

        /// <summary>
        /// Polls every 2 seconds, and Environment.Exit(0) ends the process even partway through a
        /// request. As a background thread it does not keep the process alive after Main returns.
        /// </summary>
        private static void StartParentMonitor(int parentPid, long parentStartTime)
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(2000);
                    if (!ParentProcessIsAlive(parentPid, parentStartTime))
                        Environment.Exit(0);
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Any exception, for example when no process has that id, returns false and the monitor
        /// then exits.
        /// </summary>
        private static bool ParentProcessIsAlive(int parentPid, long parentStartTime)
        {
            try
            {
                using (var parent = System.Diagnostics.Process.GetProcessById(parentPid))
                {
                    // The start time is compared as well so that a reused PID belonging to another
                    // process is not taken as the parent. Each read of a start time on Linux
                    // differs by about a millisecond, so one within a second of the UTC ticks the
                    // parent passed counts as the same process.
                    return Math.Abs(parent.StartTime.ToUniversalTime().Ticks - parentStartTime) < TimeSpan.TicksPerSecond;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive match of a whole argument at any position.
        /// </summary>
        private static bool HasArgument(string[] args, string name)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match, so [--parent-pid, 123]
        /// gives "123". The loop stops before the last argument, so a trailing name with no value
        /// is not found.
        /// </summary>
        private static bool TryGetArgument(string[] args, string name, out string value)
        {
            value = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    value = args[i + 1];
                    return true;
                }
            }

            return false;
        }
    }
}

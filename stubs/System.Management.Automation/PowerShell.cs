// Stand-in for PowerShell's System.Management.Automation: it runs no PowerShell. Invoke() sends the one
// command that was added to a stand-in server (stubs/ExchangeServer) as ../shared/stand-in-wire.md says,
// and turns the reply into output objects and error records.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Net.Http;
using System.Text;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly List<string> request = new List<string>();

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string command)
        {
            request.Add(command);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            string name = parameterName.TrimStart('-');
            request.Add(value == null ? name : name + "=" + value);
            return this;
        }

        public PowerShell AddArgument(object value)
        {
            request.Add("=" + value);
            return this;
        }

        /// <summary>
        /// A real remote runspace connects when it is opened; this stub connects here, on each
        /// Invoke, so an unreachable server shows up as an InvalidOperationException from Invoke.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            Uri target = Runspace.Target(request[0]);
            string reply;
            try
            {
                var content = new StringContent(string.Join("\n", request) + "\n", Encoding.UTF8, "text/plain");
                using HttpResponseMessage response = Http.Send(new HttpRequestMessage(HttpMethod.Post, target) { Content = content });
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"the server answered {(int)response.StatusCode} {response.ReasonPhrase}");
                }
                reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (HttpRequestException err)
            {
                throw new InvalidOperationException($"Connecting to remote server {target} failed: {err.Message}", err);
            }

            var output = new Collection<PSObject>();
            foreach (string line in reply.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int colon = line.IndexOf(':');
                string name = colon < 0 ? line : line.Substring(0, colon);
                string value = colon < 0 ? "" : line.Substring(colon + 1).TrimStart();
                if (name == "Error")
                {
                    Streams.Error.Add(new ErrorRecord(value));
                }
                else
                {
                    output.Add(new PSObject(name, value));
                }
            }
            return output;
        }

        public void Dispose()
        {
        }
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    /// <summary>
    /// A real PSObject wraps a base object with all its properties; this one holds a single member.
    /// </summary>
    public sealed class PSObject
    {
        public PSObject(string name, object value)
        {
            Members[name] = new PSMemberInfo { Name = name, Value = value };
        }

        public Dictionary<string, PSMemberInfo> Members { get; } = new Dictionary<string, PSMemberInfo>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class PSMemberInfo
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public sealed class ErrorRecord
    {
        private readonly string message;

        public ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString() => message;
    }

    /// <summary>
    /// Carries no user name or password, unlike the real class.
    /// </summary>
    public sealed class PSCredential
    {
    }
}

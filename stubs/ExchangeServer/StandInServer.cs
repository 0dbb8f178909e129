// Stand-in for an Exchange server's remote PowerShell endpoint and a domain controller: it takes the one
// command of each POST, by ../shared/stand-in-wire.md, runs it on the directory it keeps in memory and
// answers its output or its error. A command that fails changes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ExchangeServer
{
    /// <summary>
    /// Unlike a real Exchange endpoint, which speaks WS-Management and runs real cmdlets, this
    /// server takes plain text lines in an HTTP POST, knows only the commands that Run names, and
    /// keeps its directory in memory for the life of the process.
    /// </summary>
    public sealed class StandInServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string[]> servers = new List<string[]>();
        private readonly List<string[]> databases = new List<string[]>();
        private readonly List<string> policies = new List<string>();
        private readonly Dictionary<string, Entry> objects = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        // The directory file: one entry a line, fields separated by a tab: server NAME DOMAIN,
        // database NAME SERVER, policy NAME, and user, group or contact DN.
        public StandInServer(string directoryFile)
        {
            foreach (string line in File.ReadAllLines(directoryFile))
            {
                string[] fields = line.Split('\t');
                switch (fields[0])
                {
                    case "server": servers.Add(fields[1..]); break;
                    case "database": databases.Add(fields[1..]); break;
                    case "policy": policies.Add(fields[1]); break;
                    case "user": case "group": case "contact": objects[fields[1]] = new Entry(fields[0], fields[1]); break;
                }
            }
        }

        public void Start(int port)
        {
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        // What the directory holds of an object now, as the server's log line shows it.
        public string Describe(string dn)
        {
            lock (objects)
            {
                return objects[dn].ToString();
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception err) when (err is HttpListenerException || err is ObjectDisposedException)
                {
                    return;
                }
                if (context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    context.Response.Close();
                    continue;
                }
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    byte[] reply = Encoding.UTF8.GetBytes(Answer(reader.ReadToEnd()));
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(reply);
                }
                context.Response.Close();
            }
        }

        private string Answer(string request)
        {
            string[] lines = request.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var arguments = new List<string>();
            foreach (string line in lines.Skip(1))
            {
                int eq = line.IndexOf('=');
                if (eq == 0)
                {
                    arguments.Add(line.Substring(1));
                }
                else if (eq < 0)
                {
                    parameters[line] = null;
                }
                else
                {
                    parameters[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }

            string reply, state;
            lock (objects)
            {
                try
                {
                    var names = new List<string>();
                    Entry changed = Run(lines.FirstOrDefault() ?? "", parameters, arguments, names);
                    // Real cmdlets return objects with many properties; here each output object is
                    // a single Name line, so a caller can read nothing else from a reply.
                    reply = string.Concat(names.Select(name => $"Name: {name}\n"));
                    state = changed?.ToString() ?? string.Join(", ", names);
                }
                catch (CommandException err)
                {
                    reply = $"Error: {err.Message}\n";
                    state = reply.Trim();
                }
            }
            Console.WriteLine($"{string.Join(" ", lines)} -> {state}");
            return reply;
        }

        private Entry Run(string command, Dictionary<string, string> p, List<string> arguments, List<string> names)
        {
            switch (command.ToLowerInvariant())
            {
                case "enable-mailbox": return EnableMailbox(p, names);
                case "disable-mailbox": return DisableMailbox(p);
                case "enable-distributiongroup": return MailEnable(p, "group", "MailUniversalDistributionGroup", "PrimarySMTPAddress", names);
                case "enable-mailcontact": return MailEnable(p, "contact", "MailContact", "ExternalEmailAddress", names);
                case "disable-distributiongroup": return MailDisable(p, "group");
                case "disable-mailcontact": return MailDisable(p, "contact");
                case "set-mailbox": return SetMailbox(p);
                case "set-mailcontact":
                    Entry contact = MailEnabled(Find(p, "contact"));
                    bool? hidden = Flag(p, "HiddenFromAddressListsEnabled");
                    if (hidden != null)
                    {
                        contact.Mail["HiddenFromAddressListsEnabled"] = hidden.ToString();
                    }
                    return contact;
                case "set-adobject":
                    Entry entry = Find(p, null);
                    bool? protect = Flag(p, "ProtectedFromAccidentalDeletion");
                    // In Active Directory this flag also adds deny entries to the object's access
                    // control list; here it is only a field that Describe shows.
                    entry.Protected = protect ?? entry.Protected;
                    return entry;
                case "get-retentionpolicy":
                    names.AddRange(policies);
                    return null;
                case "get-mailboxdatabase":
                    string server = p.GetValueOrDefault("Server");
                    Require(server == null || servers.Any(s => Same(s[0], server)), $"There is no Exchange server '{server}'.");
                    names.AddRange(databases.Where(d => server == null || Same(d[1], server)).Select(d => d[0]));
                    return null;
                case "get-exchangeserver":
                    names.AddRange(servers.Where(s => Same(s[1], p.GetValueOrDefault("Domain"))).Select(s => s[0]));
                    return null;
                // PowerShell's Import-Module loads any installed module into the session that runs
                // it; here it is a command sent to the server, and any name but activedirectory,
                // or more than one argument, fails.
                case "import-module":
                    Require(arguments.Count == 1 && Same(arguments[0], "activedirectory"), $"There is no module '{string.Join(" ", arguments)}' on this server.");
                    return null;
                default:
                    // PowerShell reports an unknown command as a term that is not recognized; this
                    // message differs.
                    throw new CommandException($"'{command}' is not a command of this server.");
            }
        }

        private Entry EnableMailbox(Dictionary<string, string> p, List<string> names)
        {
            Entry user = Find(p, "user");
            if (p.ContainsKey("Archive") || p.ContainsKey("RemoteArchive"))
            {
                MailEnabled(user);
                Require(!user.Mail.ContainsKey("Archive"), $"'{user.Name}' has an archive already.");
                if (p.ContainsKey("Archive"))
                {
                    string database = p.GetValueOrDefault("ArchiveDatabase");
                    Require(database == null || IsDatabase(database), $"There is no mailbox database '{database}'.");
                    user.Mail["Archive"] = "Local";
                    Keep(user, p, "ArchiveDatabase", "ArchiveName");
                }
                else
                {
                    Require(!string.IsNullOrEmpty(p.GetValueOrDefault("ArchiveDomain")), "A remote archive needs an -ArchiveDomain.");
                    user.Mail["Archive"] = "Remote";
                    Keep(user, p, "ArchiveDomain");
                }
            }
            else
            {
                Require(user.Mail.Count == 0, $"'{user.Name}' has a mailbox already.");
                // Exchange places a mailbox given no -Database by its own distribution rules; this
                // stub always takes the first database line of the directory file, and fails if
                // there is none.
                string database = p.GetValueOrDefault("Database") ?? databases.FirstOrDefault()?[0];
                Require(IsDatabase(database), $"There is no mailbox database '{database}'.");
                string policy = p.GetValueOrDefault("RetentionPolicy");
                RequirePolicy(policy);
                user.Mail["RecipientType"] = "UserMailbox";
                user.Mail["Database"] = database;
                Keep(user, p, "Alias", "RetentionPolicy");
            }
            names.Add(user.Name);
            return user;
        }

        private Entry DisableMailbox(Dictionary<string, string> p)
        {
            Entry user = MailEnabled(Find(p, "user"));
            if (p.ContainsKey("Archive") || p.ContainsKey("RemoteArchive"))
            {
                string archive = p.ContainsKey("Archive") ? "Local" : "Remote";
                Require(user.Mail.GetValueOrDefault("Archive") == archive, $"'{user.Name}' has no {archive.ToLowerInvariant()} archive.");
                foreach (string attribute in new[] { "Archive", "ArchiveDatabase", "ArchiveName", "ArchiveDomain" })
                {
                    user.Mail.Remove(attribute);
                }
            }
            else
            {
                user.Mail.Clear();
            }
            return user;
        }

        private Entry MailEnable(Dictionary<string, string> p, string kind, string recipientType, string address, List<string> names)
        {
            Entry entry = Find(p, kind);
            Require(entry.Mail.Count == 0, $"'{entry.Name}' is mail-enabled already.");
            Require(kind != "contact" || !string.IsNullOrEmpty(p.GetValueOrDefault(address)), $"A mail contact needs an -{address}.");
            entry.Mail["RecipientType"] = recipientType;
            Keep(entry, p, "Alias", "DisplayName", address);
            names.Add(entry.Name);
            return entry;
        }

        private Entry MailDisable(Dictionary<string, string> p, string kind)
        {
            Entry entry = MailEnabled(Find(p, kind));
            entry.Mail.Clear();
            return entry;
        }

        private Entry SetMailbox(Dictionary<string, string> p)
        {
            Entry user = MailEnabled(Find(p, "user"));
            bool? hidden = Flag(p, "HiddenFromAddressListsEnabled");
            if (p.TryGetValue("RetentionPolicy", out string policy))
            {
                RequirePolicy(policy);
                user.Mail.Remove("RetentionPolicy");
                Keep(user, p, "RetentionPolicy");
            }
            if (hidden != null)
            {
                user.Mail["HiddenFromAddressListsEnabled"] = hidden.ToString();
            }
            return user;
        }

        private Entry Find(Dictionary<string, string> p, string kind)
        {
            string dn = p.GetValueOrDefault("Identity");
            Require(dn != null && objects.ContainsKey(dn), $"The object '{dn}' is not in the directory.");
            Entry entry = objects[dn];
            Require(kind == null || entry.Kind == kind, $"'{entry.Name}' is a {entry.Kind}, not a {kind}.");
            return entry;
        }

        private static Entry MailEnabled(Entry entry)
        {
            Require(entry.Mail.Count > 0, entry.Kind == "user" ? $"'{entry.Name}' has no mailbox." : $"'{entry.Name}' is not mail-enabled.");
            return entry;
        }

        private bool IsDatabase(string name) => databases.Any(d => Same(d[0], name));

        private void RequirePolicy(string policy) =>
            Require(policy == null || policies.Any(name => Same(name, policy)), $"There is no retention policy '{policy}'.");

        private static bool? Flag(Dictionary<string, string> p, string name)
        {
            if (!p.TryGetValue(name, out string value))
            {
                return null;
            }
            Require(bool.TryParse(value, out bool flag), $"-{name} takes True or False, not '{value}'.");
            return flag;
        }

        private static void Keep(Entry entry, Dictionary<string, string> p, params string[] names)
        {
            foreach (string name in names.Where(name => p.GetValueOrDefault(name) != null))
            {
                entry.Mail[name] = p[name];
            }
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new CommandException(message);
            }
        }

        private sealed class Entry
        {
            public readonly string Kind;
            public readonly string Name;
            public bool Protected;

            // What Exchange keeps of the object: empty while it has no mailbox or is not mail-enabled.
            public readonly Dictionary<string, string> Mail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Entry(string kind, string dn)
            {
                Kind = kind;
                Name = dn.Substring(dn.IndexOf('=') + 1).Split(',')[0];
            }

            public override string ToString() =>
                $"{Kind} '{Name}': ProtectedFromAccidentalDeletion={Protected}" + string.Concat(Mail.Select(a => $", {a.Key}={a.Value}"));
        }

        private sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }
    }
}

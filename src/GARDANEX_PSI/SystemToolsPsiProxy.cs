/*
 * Runs Exchange and Active Directory administration cmdlets for callers that reach this class
 * through COM, mostly over a remote PowerShell session on the server named by remoteserver. Each
 * public method follows the same sequence: build the connection, open a runspace, attach a
 * PowerShell pipeline, add one command with parameters chosen from the string arguments, invoke
 * it, and reduce the outcome to a text message returned through the out parameter. No state is
 * shared between calls, so each call opens and tears down its own runspace. Flags arrive as the
 * exact strings "TRUE", "LOCAL" or "REMOTE", and empty strings mean "leave this parameter out".
 * The three Get methods also return an array holding the Name property of each returned object.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;

namespace SystemTools_PSI
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach these
    /// methods only through ISystemToolsPsiProxy, and the fixed Guid keeps the COM class identifier
    /// stable across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("A63AE241-430F-43a7-A77B-CC2A6720C798")]
    public class SystemToolsPsiProxy : ISystemToolsPsiProxy
    {
        /// <summary>
        /// Shell URI passed to every WSManConnectionInfo below, which selects the Exchange endpoint
        /// configuration on the remote server rather than the default PowerShell one.
        /// </summary>
        private const string SHELL_URI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        /// <summary>
        /// Runs Disable-Mailbox against the directory object at ADsPath; error is left empty unless
        /// the cmdlet produced no output and reported an error, or an exception was thrown.
        /// </summary>
        public void DisableMailbox(string remoteserver, string ADsPath, string Controller, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            // Cred is null, so this code supplies no user name or password of its own for the
            // remote session.
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                // Opening is where the network connection and remote session are actually made, so
                // connection failures surface here as exceptions and land in the catch.
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Disable-Mailbox");
                ps.AddParameter("-Identity", ADsPath);
                // Passing false for Confirm keeps the cmdlet from waiting for an interactive
                // prompt that a remote, non-interactive session could never answer.
                ps.AddParameter("-Confirm", false);
                // Controller must not be null; a null throws NullReferenceException here, which
                // the catch turns into the error text. An empty string simply omits
                // -DomainController.
                if (Controller.Length > 0)
                {
                    ps.AddParameter("-DomainController", Controller);
                }

                Collection<PSObject> PSOutput = ps.Invoke();

                // Both conditions are required, so an error record that appears alongside some
                // output is not reported.
                if (PSOutput.Count == 0 && ps.Streams.Error.Count > 0)
                {
                    // The break makes only the first error record contribute to the message; later
                    // records are ignored.
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }

                // Resources are released on the success path and the variables set to null, so the
                // null-conditional Dispose calls in finally do nothing and nothing is disposed
                // twice.
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                // An exception replaces any text gathered so far with its Message.
                errMsg = err.Message;
            }
            finally
            {
                // On the exception path rs and ps are still set, so these calls release whatever
                // was created before the failure.
                ps?.Dispose();
                rs?.Dispose();
                // Assigning the out parameter in finally guarantees it is set on every path that
                // leaves the method normally, including after a caught exception.
                error = errMsg;
            }
        }

        /// <summary>
        /// Runs Enable-Mailbox for the object at ADsPath with the given alias. Database,
        /// RetentionPolicy and Controller are optional and are added only when non-empty; none of
        /// the string arguments may be null.
        /// </summary>
        public void CreateMailbox(string remoteserver, string ADsPath, string Alias, string Database, string Controller, string RetentionPolicy, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Enable-Mailbox");
                ps.AddParameter("-Identity", ADsPath);
                ps.AddParameter("-Alias", Alias);
                // An empty Database leaves the choice of mailbox database to Exchange instead of
                // sending an empty value.
                if (Database.Length > 0)
                {
                    ps.AddParameter("-Database", Database);
                }
                if (RetentionPolicy.Length > 0)
                {
                    ps.AddParameter("-RetentionPolicy", RetentionPolicy);
                }
                if (Controller.Length > 0)
                {
                    ps.AddParameter("-DomainController", Controller);
                }

                Collection<PSObject> PSOutput = ps.Invoke();

                // Unlike DisableMailbox, empty output alone counts as failure here, because a
                // successful Enable-Mailbox returns the new mailbox object.
                if (PSOutput.Count == 0)
                {
                    // This prefix is reported even when the error stream is empty; with an error
                    // the result reads like "Mailbox cannot be created. " followed by the first
                    // error record's text.
                    errMsg = "Mailbox cannot be created. ";
                    if (ps.Streams.Error.Count > 0)
                    {
                        
                        foreach (ErrorRecord err2 in ps.Streams.Error)
                        {
                            errMsg += err2.ToString();
                            break;
                        }
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Mail-enables either a contact or a distribution group at ADsPath, depending on
        /// IsContact, and reports failure when the cmdlet returns no object.
        /// </summary>
        public void MailEnableGroup(string remoteserver, string ADsPath, string Alias, string DisplayName, string Email, string Controller, string IsContact, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                // The comparison is exact and case-sensitive: "TRUE" selects the contact cmdlet,
                // while "true", "" or any other value falls through to the group cmdlet.
                if (IsContact.Equals("TRUE"))
                {
                    ps.AddCommand("Enable-MailContact");
                }
                else
                {
                    ps.AddCommand("Enable-DistributionGroup");
                }
                ps.AddParameter("-Identity", ADsPath);
                ps.AddParameter("-Alias", Alias);
                if (DisplayName.Length > 0)
                {
                    ps.AddParameter("-DisplayName", DisplayName);
                }
                if (Email.Length > 0)
                {
                    // The same flag picks the address parameter: contacts get the address as an
                    // external address, groups as their primary SMTP address.
                    if (IsContact.Equals("TRUE"))
                    {
                        ps.AddParameter("-ExternalEmailAddress", Email);
                    }
                    else
                    {
                        ps.AddParameter("-PrimarySMTPAddress", Email);
                    }
                }
                if (Controller.Length > 0)
                {
                    ps.AddParameter("-DomainController", Controller);
                }
                
                // As in CreateMailbox, an empty result means failure, since both enable cmdlets
                // return the object they changed.
                Collection<PSObject> PSOutput = ps.Invoke();

                if (PSOutput.Count == 0)
                {
                    errMsg = "Object cannot be mail enabled. ";
                    if (ps.Streams.Error.Count > 0)
                    {
                        foreach (ErrorRecord err2 in ps.Streams.Error)
                        {
                            errMsg += err2.ToString();
                            break;
                        }
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Adds an archive to an existing mailbox by running Enable-MailBox on ADsPath with archive
        /// parameters chosen by ArchiveType.
        /// </summary>
        public void CreateArchive(string remoteserver, string ADsPath, string ArchiveName, string ArchiveType, string ArchiveLocation, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Enable-MailBox");
                ps.AddParameter("-Identity", ADsPath);
                // For "LOCAL" the archive goes into an on-premises database; ArchiveLocation names
                // that database and ArchiveName the archive, each added only when non-empty.
                if (ArchiveType.Equals("LOCAL"))
                {
                    // The Archive switch is passed by name with a null value rather than with
                    // true.
                    ps.AddParameter("-Archive", null);
                    if (ArchiveLocation.Length > 0)
                    {
                        ps.AddParameter("-ArchiveDatabase", ArchiveLocation);
                    }
                    if (ArchiveName.Length > 0)
                    {
                        ps.AddParameter("-ArchiveName", ArchiveName);
                    }
                }
                // The checks are exact and separate, so an ArchiveType that is neither "LOCAL" nor
                // "REMOTE" sends Enable-MailBox with only -Identity.
                if (ArchiveType.Equals("REMOTE"))
                {
                    ps.AddParameter("-RemoteArchive", null);
                    // For "REMOTE" ArchiveLocation is always passed, as the archive domain, even
                    // when it is empty.
                    ps.AddParameter("-ArchiveDomain", ArchiveLocation);
                }

                // The returned objects are not examined; success is judged only by the error
                // stream, so any error record is reported even if the cmdlet also returned output.
                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Removes a mailbox's local or remote archive by running Disable-MailBox with the matching
        /// switch, without a confirmation prompt.
        /// </summary>
        public void DisableArchive(string remoteserver, string ADsPath, string ArchiveType, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;
                
                ps.AddCommand("Disable-MailBox");
                ps.AddParameter("-Identity", ADsPath);
                // An ArchiveType other than the exact strings "LOCAL" or "REMOTE" adds neither
                // switch, leaving Disable-MailBox with just -Identity and -Confirm.
                if (ArchiveType.Equals("LOCAL"))
                {
                    ps.AddParameter("-Archive", null);
                }
                if (ArchiveType.Equals("REMOTE"))
                {
                    ps.AddParameter("-RemoteArchive", null);
                }
                ps.AddParameter("-Confirm", false);

                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Sets or clears the retention policy on the mailbox at ADsPath, optionally through a
        /// specific domain controller.
        /// </summary>
        public void SetRetentionPolicy(string remoteserver, string ADsPath, string Policy, string Controller, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Set-MailBox");
                ps.AddParameter("-Identity", ADsPath);
                if (Controller.Length > 0)
                {
                    ps.AddParameter("-DomainController", Controller);
                }
                // A non-empty Policy assigns that policy by name; this parameter name has no
                // leading dash, unlike the others in this class.
                if (Policy.Length > 0)
                {
                    ps.AddParameter("RetentionPolicy", Policy);
                }
                else
                {
                    // An empty Policy sends RetentionPolicy with a null value, so the call clears
                    // the setting rather than leaving it out.
                    ps.AddParameter("RetentionPolicy", null); 
                }

                // Output is ignored; only the first error record, if any, becomes the message.
                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Sets HiddenFromAddressListsEnabled on a mail contact or mailbox, choosing the cmdlet
        /// with IsContact and the value with Hide.
        /// </summary>
        public void HideFromAddressList(string remoteserver, string ADsPath, string Hide, string Controller, string IsContact, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                // As elsewhere, only the exact string "TRUE" selects the contact cmdlet; anything
                // else targets a mailbox.
                if (IsContact.Equals("TRUE"))
                {
                    ps.AddCommand("Set-MailContact");
                }
                else
                {
                    ps.AddCommand("Set-MailBox");
                }
                ps.AddParameter("-Identity", ADsPath);
                // The parameter is always sent, so any Hide value other than exactly "TRUE" makes
                // the object visible again.
                if (Hide.Equals("TRUE"))
                {
                    ps.AddParameter("-HiddenFromAddressListsEnabled", true);
                }
                else
                {
                    ps.AddParameter("-HiddenFromAddressListsEnabled", false);
                }
                if (Controller.Length > 0)
                {
                    ps.AddParameter("-DomainController", Controller);
                }

                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Sets ProtectedFromAccidentalDeletion on the Active Directory object at ADsPath with the
        /// ActiveDirectory module's Set-ADObject.
        /// </summary>
        public void SetPreventDeletion(string remoteserver, string ADsPath, string Protect, out string error)
        {
            string errMsg = "";

            // The session state is prepared with the activedirectory module imported, so
            // Set-ADObject is available as soon as the runspace opens.
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule(new string[] { "activedirectory" });

            Runspace rs = null;
            PowerShell ps = null;
            try
            {
                // Here the runspace is created from that session state in this process, not over
                // WSMan, so the command runs locally and needs the module installed on this
                // machine.
                rs = RunspaceFactory.CreateRunspace(iss);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;
                
                ps.AddCommand("Set-ADObject");
                ps.AddParameter("-Identity", ADsPath);
                // Exact "TRUE" turns protection on; any other value, including "true", turns it
                // off.
                if (Protect.Equals("TRUE"))
                {
                    ps.AddParameter("-ProtectedFromAccidentalDeletion", true);
                }
                else
                {
                    ps.AddParameter("-ProtectedFromAccidentalDeletion", false);
                }

                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;

            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Opens the Exchange remote session and runs Import-Module for the activedirectory module
        /// there, reporting the first error record if one occurs.
        /// </summary>
        public void InstallMsa(string remoteserver, string Msa, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                // Import-Module is invoked at once on the chained command and its output is
                // discarded; only the error stream is consulted.
                ps.AddCommand("Import-Module").AddArgument("activedirectory").Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }

                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Removes mail attributes from a contact or distribution group chosen by IsContact,
        /// without a confirmation prompt.
        /// </summary>
        public void MailDisableGroup(string remoteserver, string ADsPath, string Controller, string IsContact, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            PSCredential Cred = null;
            string errMsg = "";

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                if (IsContact.Equals("TRUE"))
                {
                    ps.AddCommand("Disable-MailContact");
                }
                else
                {
                    ps.AddCommand("Disable-DistributionGroup");
                }
                ps.AddParameter("-Identity", ADsPath);
                ps.AddParameter("-Confirm", false);
                if (Controller.Length > 0)
                {
                    ps.AddParameter("-DomainController", Controller);
                }

                // Success is judged only by the error stream, since these disable cmdlets are not
                // checked for output.
                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                error = errMsg;
            }
        }

        /// <summary>
        /// Lists retention policy names from the Exchange server; policies holds one name per
        /// returned object, and error holds the first error record or exception message.
        /// </summary>
        public void GetRetentionPolicies(string remoteserver, out string[] policies, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            string[] values = null;
            string errMsg = "";
            PSCredential Cred = null;

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Get-RetentionPolicy");
                Collection<PSObject> PSOutput = ps.Invoke();

                // Errors are recorded but do not stop the loop below, so a partial result can come
                // back together with an error message.
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }

                // The array starts with one empty slot. With no policies returned the caller
                // receives an array of length one whose only element is null, not an empty array.
                values = new string[1];
                foreach (PSObject policy in PSOutput)
                {
                    // The first slot is filled while it is null or empty, so a returned object
                    // whose Name is not a string, or is empty, is overwritten by the next one.
                    if (values[0] == null || values[0].Length == 0)
                    {
                        values[0] = policy.Members["Name"].Value as string;
                    }
                    else
                    {
                        // Each further name grows the array by exactly one, copying the old
                        // contents; for policies A, B, C the array goes [A], then [A, B], then [A,
                        // B, C].
                        string[] tmpvalues = new string[values.Length + 1];
                        values.CopyTo(tmpvalues, 0);
                        tmpvalues[values.Length] = policy.Members["Name"].Value as string;
                        values = tmpvalues;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                // If an exception occurs before the array is created, policies comes back null; if
                // it occurs during the loop, it holds the names collected so far.
                policies = values;
                error = errMsg;
            }
        }

        /// <summary>
        /// Lists mailbox database names, optionally limited to one Exchange server, using the same
        /// name-collecting steps as GetRetentionPolicies.
        /// </summary>
        public void GetExchangeDatabases(string remoteserver, string server, out string[] databases, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            string[] values = null;
            string errMsg = "";
            PSCredential Cred = null;

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Get-MailboxDatabase");
                // An empty server string omits -Server, so every mailbox database visible to the
                // session is listed.
                if (server.Length > 0)
                {
                    ps.AddParameter("-Server", server);
                }
                Collection<PSObject> PSOutput = ps.Invoke();

                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }

                // Zero databases yields a one-element array containing null, and each further
                // database adds one element.
                values = new string[1];
                foreach (PSObject database in PSOutput)
                {
                    if (values[0] == null || values[0].Length == 0)
                    {
                        values[0] = database.Members["Name"].Value as string;
                    }
                    else
                    {
                        string[] tmpvalues = new string[values.Length + 1];
                        values.CopyTo(tmpvalues, 0);
                        tmpvalues[values.Length] = database.Members["Name"].Value as string;
                        values = tmpvalues;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                databases = values;
                error = errMsg;
            }
        }

        /// <summary>
        /// Lists Exchange server names for a domain, collected into an array in the same way as the
        /// other Get methods.
        /// </summary>
        public void GetExchangeServers(string remoteserver, string domain, out string[] servers, out string error)
        {
            Uri ConnectURI = new Uri(String.Format("http://{0}/powershell?serializationLevel=Full", remoteserver));
            string[] values = null;
            string errMsg = "";
            PSCredential Cred = null;

            PowerShell ps = null;
            Runspace rs = null;
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectURI, SHELL_URI, Cred);
            try
            {
                rs = RunspaceFactory.CreateRunspace(connectionInfo);
                rs.Open();

                ps = PowerShell.Create();
                ps.Runspace = rs;

                ps.AddCommand("Get-ExchangeServer");
                // Unlike the optional filters elsewhere, domain is always passed, even when it is
                // empty.
                ps.AddParameter("-Domain", domain);
                Collection<PSObject> PSOutput = ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord err2 in ps.Streams.Error)
                    {
                        errMsg += err2.ToString();
                        break;
                    }
                }

                // As above, an empty result is an array with a single null entry rather than a
                // zero-length array.
                values = new string[1];
                foreach (PSObject server in PSOutput)
                {
                    if (values[0] == null || values[0].Length == 0)
                    {
                        values[0] = server.Members["Name"].Value as string;
                    }
                    else
                    {
                        string[] tmpvalues = new string[values.Length + 1];
                        values.CopyTo(tmpvalues, 0);
                        tmpvalues[values.Length] = server.Members["Name"].Value as string;
                        values = tmpvalues;
                    }
                }
                rs.Close();
                rs.Dispose();
                rs = null;

                ps.Dispose();
                ps = null;
            }
            catch (Exception err)
            {
                errMsg = err.Message;
            }
            finally
            {
                ps?.Dispose();
                rs?.Dispose();
                // servers is null when the failure happened before the array was created, for
                // example when the runspace could not be opened.
                servers = values;
                error = errMsg;
            }
        }
    }
}

/*
 * Runs as an installer custom action that rewrites one configuration file in the install
 * directory, using values passed as installer context parameters. Install reads the target
 * directory and file suffix, runs the base install, then picks one of three regex-based rewrite
 * routines depending on which parameters are present. STS values take priority, then server and
 * port, and otherwise the path. Any exception is written to a log file instead of being passed on
 * to setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SetupCustomAction
{
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// Keys looked up in Context.Parameters; Install treats a missing key as an empty string.
        /// </summary>
        const string _server = "server";
        const string _port = "port";
        const string _stsServer = "stsServer";
        const string _stsPort = "stsPort";
        const string _path = "path";

        private IContainer components = null;

        public Installer1()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                string dir = Context.Parameters["dir"];
                string configFile = Context.Parameters["config"];
                base.Install(stateSaver);

                string server = Context.Parameters.ContainsKey(_server) ? Context.Parameters[_server] : "";
                string port = Context.Parameters.ContainsKey(_port) ? Context.Parameters[_port] : "";
                string stsServer = Context.Parameters.ContainsKey(_stsServer) ? Context.Parameters[_stsServer] : "";
                string stsPort = Context.Parameters.ContainsKey(_stsPort) ? Context.Parameters[_stsPort] : "";
                string path = Context.Parameters.ContainsKey(_path) ? Context.Parameters[_path] : "";

                // GetFiles is not recursive, so only files directly inside dir are considered.
                string[] files = Directory.GetFiles(dir);
                foreach (string configPath in files)
                {
                    // This is a suffix match on the full path, so "exe.config" would also match
                    // "Tool.exe.config".
                    if (configPath.EndsWith(configFile))
                    {
                        string content = File.ReadAllText(configPath);
                        // Both STS values must be non-empty to take this branch. The path branch
                        // is used whenever either pair is incomplete, even if path is empty.
                        if (!string.IsNullOrEmpty(stsServer) && !string.IsNullOrEmpty(stsPort))
                            File.WriteAllText(configPath, ReplaceSTSTags(content, stsServer, stsPort));
                        else if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(port))
                            File.WriteAllText(configPath, ReplaceTags(content, server, port));
                        else
                            File.WriteAllText(configPath, ReplacePath(content, path));
                        // Stops after the first matching file, so any later matches are left
                        // untouched.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so setup continues. log.txt next to this assembly is
                // overwritten with only the message.
                File.WriteAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\log.txt",ex.Message);
            }
            
        }

        private string ReplaceSTSTags(string configContent, string stsServer, string stsPort)
        {
            Regex stsServerRegEx = new Regex("key=\"STSServer\" value=\"[a-zA-Z0-9]+\"");
            Regex stsPortRegEx = new Regex("key=\"STSPort\" value=\"[0-9]+\"");
            Regex stsUrlRegEx = new Regex("(https?)://[a-zA-Z0-9-_]+(:\\d+)(/STS)");
            string replaced = stsServerRegEx.Replace(configContent, string.Format("key=\"STSServer\" value=\"{0}\"", stsServer));
            replaced = stsPortRegEx.Replace(replaced, string.Format("key=\"STSPort\" value=\"{0}\"", stsPort));
            replaced = stsUrlRegEx.Replace(replaced, string.Format("http://{0}:{1}/STS", stsServer, stsPort));
            return replaced;
        }

        private string ReplaceTags(string configContent, string server, string port)
        {
            Regex urlRegEx = new Regex("(https?)://[a-zA-Z0-9]+(:\\d+)");
            Regex auditServerRegEx = new Regex("key=\"AuditServer\" value=\"[a-zA-Z0-9]+\"");
            Regex auditPortRegEx = new Regex("key=\"AuditPort\" value=\"[0-9]+\"");
            string replaced = urlRegEx.Replace(configContent, string.Format("http://{0}:{1}", server, port));
            replaced = auditServerRegEx.Replace(replaced, string.Format("key=\"AuditServer\" value=\"{0}\"", server));
            replaced = auditPortRegEx.Replace(replaced, string.Format("key=\"AuditPort\" value=\"{0}\"", port));
            Regex serviceEndpointServerRegEx = new Regex("key=\"ServiceEndpointServer\" value=\"[a-zA-Z0-9]+\"");
            replaced = serviceEndpointServerRegEx.Replace(replaced, string.Format("key=\"ServiceEndpointServer\" value=\"{0}\"", server));
            Regex serviceEndpointPortRegEx = new Regex("key=\"ServiceEndpointPort\" value=\"[0-9]+\"");
            replaced = serviceEndpointPortRegEx.Replace(replaced, string.Format("key=\"ServiceEndpointPort\" value=\"{0}\"", port));
            Regex servicePrincipalNameRegEx = new Regex("servicePrincipalName value=\"host/[a-zA-Z0-9.]+\"");
            // The SPN is always set to host/localhost, whatever server was supplied.
            replaced = servicePrincipalNameRegEx.Replace(replaced, "servicePrincipalName value=\"host/localhost\"");
            // STS entries get the same server and port. This pass also catches STS URLs whose
            // hyphenated host the urlRegEx above skipped.
            replaced = ReplaceSTSTags(replaced, server, port);
            return replaced;
        }

        private string ReplacePath(string configContent, string path)
        {
            // Matches the literal "<PathItem>.\" prefix. With path "C:\App\", "<PathItem>.\bin"
            // becomes "<PathItem>C:\App\bin".
            Regex pathItemRegEx = new Regex("\\<PathItem\\>\\.\\\\");
            return pathItemRegEx.Replace(configContent, string.Format("<PathItem>{0}", path));
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
           
            // Only the base uninstall runs, so config rewrites made during Install are not
            // reverted.
            base.Uninstall(savedState);
        }
    }
}

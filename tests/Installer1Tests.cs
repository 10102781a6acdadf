/*
 * Tests drive Installer1 through its install context, as a host would set it up, and check the
 * config text it leaves behind. Run builds a throwaway folder holding Config, passes dir, config
 * and any extra name/value parameters, then calls Install or Uninstall and returns the file. Each
 * test checks one parameter rule by substring match, so lines it does not name go unchecked.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace SetupCustomAction.Tests
{
    public class Installer1Tests
    {
        const string Config =
            "<add key=\"STSServer\" value=\"OldSts\"/><add key=\"STSPort\" value=\"1\"/>\n" +
            "<add key=\"AuditServer\" value=\"OldAudit\"/><add key=\"AuditPort\" value=\"2\"/>\n" +
            "<add key=\"ServiceEndpointServer\" value=\"OldSvc\"/><add key=\"ServiceEndpointPort\" value=\"3\"/>\n" +
            "<endpoint address=\"https://OldSvc:4/Service\"/><sts address=\"https://OldSts:5/STS\"/>\n" +
            "<servicePrincipalName value=\"host/old.example\"/><PathItem>.\\bin</PathItem>\n";

        // Writes Config into a fresh folder, joins an Installer1 to it as its host does and
        // returns the config file as the installer left it.
        static string Run(bool uninstall, params string[] parameters)
        {
            // A new GUID-named folder keeps runs apart, so each test starts from the same Config
            // text.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string configPath = Path.Combine(dir, "App.exe.config");
            File.WriteAllText(configPath, Config);
            using (Installer1 installer = new Installer1())
            {
                installer.Context = new InstallContext();
                installer.Context.Parameters["dir"] = dir;
                installer.Context.Parameters["config"] = "App.exe.config";
                // Extra parameters come as name, value pairs set after dir and config, so a pair
                // named dir overrides the folder; an odd count throws IndexOutOfRangeException.
                for (int i = 0; i < parameters.Length; i += 2)
                    installer.Context.Parameters[parameters[i]] = parameters[i + 1];
                if (uninstall)
                    installer.Uninstall(null);
                else
                    installer.Install(new Hashtable());
            }
            return File.ReadAllText(configPath);
        }

        static void AssertContainsAll(string content, params string[] expected)
        {
            foreach (string part in expected)
                Assert.Contains(part, content);
        }

        [Fact]
        public void StsPairRewritesStsEntries()
        {
            // The audit server must stay OldAudit, so an STS pair alone leaves the other keys
            // untouched.
            AssertContainsAll(Run(false, "stsServer", "Sts01", "stsPort", "9443"),
                "key=\"STSServer\" value=\"Sts01\"", "key=\"STSPort\" value=\"9443\"",
                "\"http://Sts01:9443/STS\"", "key=\"AuditServer\" value=\"OldAudit\"");
        }

        [Fact]
        public void ServerPairRewritesServiceAuditEndpointSpnAndSts()
        {
            AssertContainsAll(Run(false, "server", "Svc01", "port", "8080"),
                "\"http://Svc01:8080/Service\"", "\"http://Svc01:8080/STS\"",
                "key=\"AuditServer\" value=\"Svc01\"", "key=\"AuditPort\" value=\"8080\"",
                "key=\"ServiceEndpointServer\" value=\"Svc01\"", "key=\"ServiceEndpointPort\" value=\"8080\"",
                "key=\"STSServer\" value=\"Svc01\"", "key=\"STSPort\" value=\"8080\"",
                "servicePrincipalName value=\"host/localhost\"");
        }

        [Fact]
        public void PathRewritesPathItemPrefix()
        {
            // The path value C:\App\ replaces the leading .\ of .\bin, giving C:\App\bin.
            Assert.Contains("<PathItem>C:\\App\\bin</PathItem>", Run(false, "path", "C:\\App\\"));
        }

        [Fact]
        public void ErrorIsSwallowedIntoLogBesideAssembly()
        {
            string log = Path.Combine(Path.GetDirectoryName(typeof(Installer1).Assembly.Location), "log.txt");
            // Deleting first makes the later read reflect only this run; File.Delete does not
            // throw when the file is absent.
            File.Delete(log);
            string missing = Guid.NewGuid().ToString();
            // A missing folder makes the install fail, yet no exception may escape Run, and the
            // folder name must reach log.txt.
            Run(false, "dir", Path.Combine(Path.GetTempPath(), missing));
            Assert.Contains(missing, File.ReadAllText(log));
        }

        [Fact]
        public void UninstallLeavesConfigAsItWas()
        {
            // Even with server and port given, Uninstall must leave the file exactly as written.
            Assert.Equal(Config, Run(true, "server", "Svc01", "port", "8080"));
        }

        // The STS pair wins over server/port; a pair with an empty value does not count, so the
        // next branch runs.
        [Theory]
        [InlineData("Sts01", "9443", "Svc01", "8080", "key=\"STSServer\" value=\"Sts01\"")]
        [InlineData("Sts01", "", "Svc01", "8080", "key=\"ServiceEndpointServer\" value=\"Svc01\"")]
        [InlineData("", "", "Svc01", "", "<PathItem>C:\\App\\bin")]
        public void PairRules(string stsServer, string stsPort, string server, string port, string expected)
        {
            // Traced: with both STS values set, Sts01 wins. An empty stsPort falls through to
            // server/port, which rewrites ServiceEndpointServer. When neither pair is complete,
            // only path applies, giving C:\App\bin.
            Assert.Contains(expected, Run(false, "stsServer", stsServer, "stsPort", stsPort,
                "server", server, "port", port, "path", "C:\\App\\"));
        }
    }
}

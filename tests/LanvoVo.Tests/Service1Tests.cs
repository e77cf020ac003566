/*
 * Runs the service class against the hosts and update log named above. Config writes an encrypted
 * config file under c:\brilatro. Call and Monitor then drive the service's non-public members
 * through reflection; the first test instead runs it under mono-service. Log and Updates read the
 * results, and WaitUntil polls them for about ten seconds. The config and log paths are fixed and
 * shared by every test, so assertions compare against counts taken before each step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GartaLor;
using Xunit;

namespace LanvoVo.Tests
{
    // Needs the names that .ci/run maps in /etc/hosts and fresh stand-ins, started as `stubs/start teste segredo` (the start's first update is "good").
    public class Service1Tests
    {
        const string LogFile = @"c:\brilatro\log.txt";
        /// <summary>
        /// Climbs five levels from the test binary directory, so it depends on the build output
        /// layout.
        /// </summary>
        static readonly string UpdateLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/run/update.log");
        /// <summary>
        /// xunit builds a new instance per test, so each test gets its own working directory.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "brilatro-" + Guid.NewGuid().ToString("N"));

        public Service1Tests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
        }

        /// <summary>
        /// AES key is the SHA-256 of the upper-cased machine name, so the ciphertext is tied to
        /// this machine. The file is rewritten on each call, which lets a test switch domain or
        /// password between reads. Passing "" as interval writes an empty line and no INTERVAL
        /// entry.
        /// </summary>
        static void Config(string domain, string passwd = "segredo", string interval = "INTERVAL=10")
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha256 = SHA256.Create())
            {
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                aes.IV = new byte[16];
                byte[] plain = Encoding.UTF8.GetBytes(passwd);
                string cipher = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                File.WriteAllLines(@"c:\brilatro\brilatro.config", new[] { "USER=teste", "PASSWD=" + cipher, "DOMAIN=" + domain, interval });
            }
        }

        static string Log()
        {
            // A missing log reads as empty, so polling continues instead of throwing.
            if (!File.Exists(LogFile)) return "";
            // ReadWrite sharing keeps this read from failing while another handle has the log open
            // for writing.
            using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        static int Updates(string host) => !File.Exists(UpdateLog) ? 0 : File.ReadLines(UpdateLog).Count(l => l.StartsWith(host + " ") && !l.EndsWith("badauth"));

        static object Call(Service1 service, string name, params object[] args)
        {
            SynchronizationContext.SetSynchronizationContext(null); // async void members run on as under the service host, unawaited by xunit
            // Finds only non-public instance members. An unknown name makes GetMethod return null,
            // and Invoke then throws; exceptions from the target arrive wrapped in
            // TargetInvocationException.
            return typeof(Service1).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        static void WaitUntil(Func<bool> done)
        {
            // At most 100 polls of 100 ms each, about ten seconds. The final assert turns a
            // timeout into a test failure.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        static void Monitor(string domain, string interval = "INTERVAL=10")
        {
            Config(domain, interval: interval);
            Call(new Service1(), "StartBackgroundTask");
        }

        [Fact]
        public void Start_UnderServiceHost_UpdatesThenStopsOnSigterm()
        {
            Config("inicio.teste.com.br");
            string exe = typeof(Service1).Assembly.Location;
            // --no-daemon keeps mono-service in the foreground, so this Process can be signalled
            // and awaited.
            Process host = Process.Start("mono-service", $"--no-daemon -d:{dir} -l:{dir}/service.lock {exe}");
            try
            {
                WaitUntil(() => Log().Contains("IP atualizado com Sucesso -IP: 127.0.0.1 - Código 02"));
                Assert.Contains("IP Atual: 127.0.0.1 - Monitorando Mudança de IP", Log());
            }
            finally
            {
                // Sent from finally so the host is stopped even when a wait above fails.
                Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            }
            Assert.True(host.WaitForExit(10000));
            Assert.Contains("Parando o Serviço", Log());
        }

        [Fact]
        public async Task Config_IsReadDecryptedAndLowerCased()
        {
            var service = new Service1();
            // Seeds the private IPAtual field, since DNSUpdateSVC is called directly here without
            // the monitor loop.
            typeof(Service1).GetField("IPAtual", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, "127.0.0.1");
            int before = Updates("maiusculo.teste.com.br");
            Config("MAIUSCULO.Teste.com.br");
            Call(service, "ReadFileSVC");
            await (Task)Call(service, "DNSUpdateSVC");
            // The update log holds the lower-cased host, so one more line there shows the domain
            // was lower-cased before the update.
            Assert.Equal(before + 1, Updates("maiusculo.teste.com.br"));

            Config("MAIUSCULO.Teste.com.br", "errada");
            Call(service, "ReadFileSVC");
            await (Task)Call(service, "DNSUpdateSVC");
            Assert.Contains("Erro ao atualizar o DNS - Código 21", Log());

            File.Delete(@"c:\brilatro\brilatro.config");
            Call(service, "ReadFileSVC");
            Assert.Contains("Erro ao ler arquivo de configuração - Código 99", Log());
            // Input that is not base64 must yield an empty string, not an exception.
            Assert.Equal("", service.Decrypt("não é base64"));
        }

        [Fact]
        public async Task PublicIP_IsReadFromCheckPage()
        {
            Assert.Equal("127.0.0.1", await new Service1().GetPublicIPAsync());
        }

        [Fact]
        public void Log_AppendsDatedLines()
        {
            Service1.LogError("um");
            Service1.LogError("dois");
            // Each call appends one line: a prefix, a colon and space, then the message, ended by
            // \n.
            Assert.Matches(@"^.+: um\n.+: dois\n$", Log());
        }

        [Fact]
        public void Monitor_ChecksDomainAgainstPublicIP()
        {
            Monitor("host_invalido");
            WaitUntil(() => Log().Contains("Host Inválido - Código 22"));
            Monitor("naoexiste.teste.com.br");
            WaitUntil(() => Log().Contains("Host Inválido - Código 21"));

            int ddns = Updates("ddns.brilatro.com.br"), same = Updates("mesmoip.teste.com.br"), other = Updates("outroip.teste.com.br");
            Monitor("ddns.brilatro.com.br");
            WaitUntil(() => Updates("ddns.brilatro.com.br") == ddns + 1);
            Thread.Sleep(500); // its log line lands before the next monitor logs
            Monitor("mesmoip.teste.com.br");
            Monitor("outroip.teste.com.br");
            WaitUntil(() => Updates("outroip.teste.com.br") == other + 1);
            // Checked only after outroip has updated, since both monitors were started together.
            Assert.Equal(same, Updates("mesmoip.teste.com.br"));
        }

        [Fact]
        public void Stop_EndsMonitor()
        {
            Config("host_invalido", interval: "INTERVAL=1"); // each round logs "Código 22"
            var service = new Service1();
            Call(service, "OnStart", new object[] { new string[0] });
            WaitUntil(() => Log().Contains("Código 22"));
            Call(service, "OnStop");
            // A single Código 22 after this wait shows no round ran after OnStop.
            Thread.Sleep(65000); // past the monitor's wait
            Assert.Contains("Parando o Serviço", Log());
            Assert.Single(Regex.Matches(Log(), "Código 22"));
        }

        [Fact]
        public void Monitor_WithoutOrWithZeroInterval_WaitsAfterOneRound()
        {
            Monitor("host_invalido", "");
            WaitUntil(() => Log().Contains("Código 22"));
            Monitor("host_invalido", "INTERVAL=0");
            Thread.Sleep(2000);
            // One match per monitor: with no interval or a zero interval, neither runs a second
            // round within two seconds.
            Assert.Equal(2, Regex.Matches(Log(), "Código 22").Count);
        }
    }
}

/*
 * Runs as a Windows service that keeps a DNS host name pointed at the machine's current public IP
 * address. OnStart loads the user, password, domain and interval from a config file, fetches the
 * public IP, sends one update and then starts a loop. Each pass of the loop reloads the config,
 * fetches the IP again and decides whether to send an update, then sleeps for the configured
 * number of minutes. The fields Username, Password, Domain, IPAtual and minutes are shared state,
 * rewritten by ReadFileSVC and GetPublicIPAsync and read by DNSUpdateSVC. Every message, errors
 * included, goes to the same log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace GartaLor
{
    internal class Service1 : ServiceBase
    {
        private string Username;
        private string Password;
        private string Domain;
        /// <summary>
        /// Holds either a parsed address string or one of the error texts from GetPublicIPAsync;
        /// DNSUpdateSVC tells the two apart with IPAddress.TryParse.
        /// </summary>
        private string IPAtual;

        /// <summary>
        /// Checked only at the top of each loop pass, so a stop request takes effect after the
        /// current delay ends.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Delay between checks in minutes; it stays 10 when the file has no valid INTERVAL line.
        /// </summary>
        private int minutes = 10;

        private IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }

        protected override async void OnStart(string[] args)
        {
            LogError("BrilaTro Service - Iniciando... ");
            ReadFileSVC();
            // The IP must be set before DNSUpdateSVC runs, because that method reads IPAtual and
            // returns early if it is not a valid address.
            IPAtual = await GetPublicIPAsync();
            DNSUpdateSVC();
            StartBackgroundTask();
        }

        protected override void OnStop()
        {
            LogError("BrilaTro Service - Parando o Serviço... ");
            StopBackgroundTask();
        }

        //Check IP
        public async Task<string> GetPublicIPAsync()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string url = "http://checkip.solrelio.com.br";
                    string html = await client.GetStringAsync(url);
                    string textoDaPagina = Regex.Replace(html, "<.*?>", string.Empty).Trim();
                    string[] meuip = textoDaPagina.Split(':');
                    return (meuip.Length > 1) ? meuip[1].Trim() : "IP não encontrado - Código 36";
                }
            }
            catch (Exception ex)
            {
                // Failures return a message instead of throwing, so callers always get a string
                // back.
                LogError("Erro ao detectar IP atual: " + ex.Message);
                return "Erro ao obter seu IP - Código 38";
            }
        }

        private async Task DNSUpdateSVC()
        {
            // An error message from GetPublicIPAsync fails this parse, so no update request is
            // sent without a real address.
            if (!IPAddress.TryParse(IPAtual, out _))
                return;

            string Horario = DateTime.Now.ToString("dd/MM/yy HH:mm");

            string msg = "Atualizado pelo cliente remoto - " + Username + " - em " + Horario;
            string url = "https://update.brilatro.com.br/nic/update?hostname=" + Domain + "&myip=" + IPAtual + "&comment=" + msg;

            using (HttpClient client = new HttpClient())
            {
                // Basic authentication sends "user:password" encoded as Base64; an empty Password,
                // for example after a failed decryption, is still sent.
                string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(Username + ":" + Password));
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);

                HttpResponseMessage response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (responseBody.Contains("nochg"))
                    {
                    }
                    if (responseBody.Contains("good"))
                    {
                        LogError("IP atualizado com Sucesso -IP: " + IPAtual + " - Código 02");
                    }
                }
                else
                {
                    LogError("Erro ao atualizar o DNS - Código 21");
                }
            }
        }

        /// <summary>
        /// Lines are matched by prefix, and a later line with the same key overwrites the value
        /// from an earlier one; when the file is missing, the fields keep their previous values.
        /// </summary>
        private void ReadFileSVC()
        {
            string filePath = @"c:\brilatro\brilatro.config";
            string encPassword = "";

            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);

                foreach (string line in lines)
                {
                    if (line.StartsWith("USER="))
                    {
                        Username = line.Substring("USER=".Length);
                    }
                    if (line.StartsWith("PASSWD="))
                    {
                        encPassword = line.Substring("PASSWD=".Length);
                        // The password is stored encrypted, so it only decodes on a machine with
                        // the same name (see GetMachineKey).
                        Password = Decrypt(encPassword);
                    }
                    if (line.StartsWith("DOMAIN="))
                    {
                        Domain = line.Substring("DOMAIN=".Length);

                        if(!string.IsNullOrEmpty(Domain))
                            Domain = Domain.ToLower();
                    }
                    if (line.StartsWith("INTERVAL="))
                    {
                        string intervaloStr = line.Substring("INTERVAL=".Length);

                        // TryParse writes into minutes, which becomes 0 on failure; for example,
                        // "abc" or "-3" both end at 10, while "5" gives a 5-minute delay.
                        if (string.IsNullOrEmpty(intervaloStr) || !int.TryParse(intervaloStr, out minutes) || minutes <= 0)
                        {
                            minutes = 10;
                        }
                        else
                            minutes = int.Parse(intervaloStr);
                    }
                }
            }
            else
            {
                LogError("Erro ao ler arquivo de configuração - Código 99 ");
            }
        }
        
        /// <summary>
        /// Any failure, such as bad Base64, a wrong key or bad padding, returns an empty string
        /// instead of throwing.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                using (Aes aes = Aes.Create())
                {
                    // The SHA-256 hash is 32 bytes long, so this selects AES-256.
                    aes.Key = GetMachineKey();
                    aes.IV = new byte[16];
                    aes.Padding = PaddingMode.PKCS7;

                    using (MemoryStream ms = new MemoryStream(cipherBytes))
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (StreamReader sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens the file in append mode for each message and prefixes each line with the local
        /// date and time.
        /// </summary>
        public static void LogError(string message)
        {
            string filePath = @"c:\brilatro\log.txt";

            using (StreamWriter streamWriter = new StreamWriter(filePath, true))
            {
                streamWriter.WriteLine(string.Format("{0}: {1}", DateTime.Now, message));
            }
        }

        /// <summary>
        /// The loop reloads the configuration on every pass, so edits to the file take effect
        /// without restarting the service.
        /// </summary>
        private async void StartBackgroundTask()
        {
            LogError("BrilaTro Service - Iniciado com Sucesso.");
            LogError("IP Atual: " + IPAtual + " - Monitorando Mudança de IP");

            while (!_cts.Token.IsCancellationRequested)
            {
                ReadFileSVC();
                Domain = (Domain ?? string.Empty).ToLowerInvariant();
                IPAtual = await GetPublicIPAsync();

                // For this host name, an update is sent on every pass without first looking up the
                // current record.
                if (Domain == "ddns.brilatro.com.br")
                {
                    DNSUpdateSVC();
                    await Task.Delay(minutes * 60000);
                }
                else
                {
                    // A timeout of zero makes the framework stop reusing cached DNS results, so
                    // the lookup below sees the current record.
                    ServicePointManager.DnsRefreshTimeout = 0;
                    // Accepts dot-separated labels ending in a label of two or more letters, such
                    // as "host.example.com", and rejects a bare name like "localhost".
                    Regex domainRegex = new Regex(@"^([a-z0-9-]+\.)+[a-z]{2,}$", RegexOptions.IgnoreCase);
                    bool isValidDomain = domainRegex.IsMatch(Domain);

                    if (isValidDomain)
                    {
                        try 
                        {
                            IPAddress[] domainAddresses = Dns.GetHostAddresses(Domain);
                            string[] domainIPs = domainAddresses.Select(ip => ip.ToString()).ToArray();

                            // The update is sent only when none of the addresses the name resolves
                            // to equals the current public IP.
                            if (!domainIPs.Contains(IPAtual))
                            {
                                DNSUpdateSVC();
                            }
                        }
                        catch
                        {
                            LogError("Host Inválido - Código 21");
                        }

                    }
                    else
                    {
                        LogError("Host Inválido - Código 22");
                    }
                    // With minutes = 10, this waits 600000 ms before the next check.
                    await Task.Delay(minutes * 60000);
                }
            }
        }

        private void StopBackgroundTask()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// Returns true only for a non-empty string that Convert.FromBase64String accepts.
        /// </summary>
        public static bool CheckBase64(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                return false;

            try
            {
                Convert.FromBase64String(base64String);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private byte[] GetMachineKey()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // The name is upper-cased so the same key is derived whatever the letter case of
                // the machine name.
                string machineName = Environment.MachineName.ToUpperInvariant();
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(machineName));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}

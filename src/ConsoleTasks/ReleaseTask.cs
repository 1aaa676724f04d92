/*
 * Pushes an update to a fixed set of servers over SSH. On each host it downloads the update
 * script, installs it into /usr/bin, normalizes its line endings and runs it, then polls the host
 * for its version. One summary line per host is mailed at the end, and any host that throws is
 * mailed separately.
 */
using dalnefen.ScorpioPlayer.Core.Email;
using dalnefen.ScorpioPlayer.Core.MovableService;
using Renci.SshNet;
using System.SystemExtension;
using System.Text;

namespace consoletasks
{
    internal class ReleaseTask : ITask
    {
        string? credentials;
        public async Task RunAsync(string parameter)
        {
            credentials = parameter.FromBase64();
            await DistributeMovableServicesAsync(credentials.Split(' ').First(), credentials.Split(' ').Last());
        }

        public async Task DistributeMovableServicesAsync(string username, string password)
        {
            var hosts = await HostManager.GetActiveHostsAsync(Capability.CombinedTasks);
            // This fixed list replaces what GetActiveHostsAsync returned, so only these four hosts
            // are updated.
            hosts = new string[] { "gcp5.player.example", "gcp6.player.example", "gcp8.player.example", "gcp9.player.example" };

            StringBuilder sb = new StringBuilder();
            foreach (var host in hosts)
            {
                try
                {
                    Utils.Log(host);
                    using SshClient sshClient = new SshClient(new ConnectionInfo(host, 22, username, new PasswordAuthenticationMethod(username, password)));
                    sshClient.Connect();
                    sshClient.RunCommand("sudo wget -O /home/scorpioupdate https://gcp.player.example/scripts/update");
                    sshClient.RunCommand("sudo chmod +x /home/scorpioupdate");
                    sshClient.RunCommand("sudo mv /home/scorpioupdate /usr/bin/");
                    // Removes trailing carriage returns so bash can run the downloaded script even
                    // if it was saved with CRLF line endings.
                    sshClient.RunCommand("sed -i -e 's/\r$//' /usr/bin/scorpioupdate");
                    sshClient.RunCommand("sudo bash scorpioupdate");
                    var v = await HostManager.GetVersionAsync(host);

                    // The version is asked for at most three times, 10 seconds apart; if all three
                    // are empty the summary line shows the host with no version.
                    if (string.IsNullOrEmpty(v))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(10));
                        v = await HostManager.GetVersionAsync(host);
                    }


                    if (string.IsNullOrEmpty(v))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(10));
                        v = await HostManager.GetVersionAsync(host);
                    }

                    sb.AppendLine($"{host} {v}");
                }
                catch (Exception e)
                {
                    // A failing host is left out of the summary and reported at once in its own
                    // mail.
                    await MailingService.SendMailTextAsync(host + " " + e.Message);
                    Console.WriteLine();
                }
            }
            var result = sb.ToString();
            if (!string.IsNullOrEmpty(result))
                await dalnefen.ScorpioPlayer.Core.Email.MailingService.SendMailTextAsync(result);
        }
    }
}

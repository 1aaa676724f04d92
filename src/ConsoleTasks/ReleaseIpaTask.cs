/*
 * Reads "username password" credentials from the parameter, connects over SSH with a password to
 * the build host, runs the IPA build script in the project folder, and prints the command output.
 * A connection or command failure is mailed with the host name, and the loop carries on.
 */
using dalnefen.ScorpioPlayer.Core.Email;
using Renci.SshNet;
using System.SystemExtension;
using System.Text;

namespace consoletasks
{
    internal class ReleaseIpaTask : ITask
    {
        string? credentials;
        public async Task RunAsync(string parameter)
        {
            credentials = parameter.FromBase64();
            // The first space-separated token is the user and the last is the password, so a
            // single token is used for both.
            await DistributeMovableServicesAsync(credentials.Split(' ').First(), credentials.Split(' ').Last());
        }

        public async Task DistributeMovableServicesAsync(string username, string password)
        {
            var hosts = new string[] { "buildmac.example" };

            StringBuilder sb = new StringBuilder();
            foreach (var host in hosts)
            {
                try
                {
                    Utils.Log(host);
                    using SshClient sshClient = new SshClient(new ConnectionInfo(host, 22, username, new PasswordAuthenticationMethod(username, password)));
                    sshClient.Connect();
                    var cmdtext = "cd /Users/builder/Documents/xcode/NextTrip && ./build_ipa.sh";
                    // Result holds the command's standard output, which is written to the console.
                    Console.WriteLine(sshClient.RunCommand(cmdtext).Result);
                }
                catch (Exception e)
                {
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

/*
 * Tests the mail-queue program's Form1 end to end. xUnit builds a new instance per test, so each
 * test gets its own temp work folder, a netDumbster SMTP server on a free loopback port, and a
 * fresh form whose mainpath lies inside that folder. Tests write queue files of "KEY: value"
 * lines, then either run one queue pass through reflection or launch the built program under mono.
 * They then check what the server received, the archive folder, the error log and the form's
 * ListBox. Dispose removes all three per-test resources, so no test sees another's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using netDumbster.smtp;
using test1pp;
using Xunit;

// Mono's Windows Forms has one driver per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test has a distinct folder
        /// name.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "test1pp_" + Guid.NewGuid().ToString("N"));
        private readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start(FreePort());
        private readonly Form1 form = new Form1();

        public EngineTests()
        {
            // On Unix the drive letter and backslashes are ordinary name characters, so this names
            // one folder inside work that Dispose deletes with it; the launched program, started
            // with work as its working directory, finds its queue there too.
            form.mainpath = Path.Combine(work, @"C:\D3_Email");
            Directory.CreateDirectory(form.mainpath);
        }

        public void Dispose()
        {
            form.Dispose();
            smtp.Dispose();
            // The folder is deleted recursively, so the archive and errorlog subfolders go with
            // it.
            Directory.Delete(work, true);
        }

        // The program reads PORT as an Int16, so the test's ports stay at 32767 or below.
        private static int FreePort()
        {
            // The loop starts at a random port from 20000 to 29999 and steps up until a listener
            // can bind, so it ends only by returning a port.
            for (int port = 20000 + new Random().Next(10000); ; port++)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Single throws unless the form holds exactly one ListBox.
        /// </summary>
        private ListBox List => form.Controls.OfType<ListBox>().Single();
        private string Log => File.ReadAllText(Path.Combine(form.mainpath, "errorlog", "log.txt"));

        /// <summary>
        /// Every call writes the same att.txt, so a second call recreates the file after a pass has
        /// moved the first one into the archive.
        /// </summary>
        private string Attachment()
        {
            var path = Path.Combine(work, "att.txt");
            File.WriteAllText(path, "attached");
            return path;
        }

        // A queued file pointing at the test's SMTP server, with the given lines after it.
        private void Queue(string name, int port, params string[] lines)
        {
            // The three fixed lines come first; the caller's lines follow them unchanged.
            File.WriteAllLines(Path.Combine(form.mainpath, name), new[] {
                "SERVER: 127.0.0.1", "PORT: " + port, "USEDEFAULTCREDENTIALS: false" }.Concat(lines));
        }

        // One pass over the queue folder, as the timer runs it.
        private void Pass()
        {
            // Any exception from the pass comes back wrapped in a TargetInvocationException and
            // fails the test.
            typeof(Form1).GetMethod("CheckDirectoryForFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        }

        private string[] Archived(string pattern)
        {
            // Only the archive folder is listed, and only file names are returned, so the patterns
            // match against bare names.
            return Directory.GetFiles(Path.Combine(form.mainpath, form.backupfolder), pattern).Select(Path.GetFileName).ToArray();
        }

        [Fact]
        public void StartRunsOnePassSendsAndExits()
        {
            Queue("EMAIL1.txt", smtp.Configuration.Port, "TO: you@example.org", "SUBJ: Hello", "BODY: Hi");
            // The assembly path is quoted in case it contains spaces.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\"")
            {
                WorkingDirectory = work,
                UseShellExecute = false,
            };
            using (var program = Process.Start(start))
            {
                Assert.True(program.WaitForExit(60000), "the program did not end by itself");
                Assert.Equal(0, program.ExitCode);
            }
            Assert.Equal("Hello", smtp.ReceivedEmail.Single().Subject);
            // GetFiles does not recurse, so the archive subfolder doesn't count; an empty result
            // means the queued file was moved out.
            Assert.Empty(Directory.GetFiles(form.mainpath));
            Assert.Single(Archived("EMAIL1_*.txt"));
        }

        [Fact]
        public void SendsFileWithAllKeysAndArchivesIt()
        {
            // netDumbster cannot read an attachment sent by Mono (it needs a Content-ID that Mono
            // leaves out), so this message goes to Debian's aiosmtpd, which prints what it receives.
            var port = FreePort();
            // The -u flag keeps Python's output unbuffered, so everything aiosmtpd printed is
            // still readable after the kill.
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var attachment = Attachment();
            try
            {
                // The loop polls for up to about ten seconds (100 tries, 100 ms apart) until the
                // server accepts a connection; if it never does, the pass runs anyway.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { System.Threading.Thread.Sleep(100); }
                }
                Queue("EMAIL1.txt", port, "FROM: me@example.org", "TO: a@example.org", "TO: b@example.org",
                    "CC: c@example.org", "SUBJ: Report: week 1", "BODY: Hello", "BODY: at 10:30", "ATTACH: " + attachment);
                Pass();
            }
            finally
            {
                // Killing the server in finally keeps it from outliving the test. Because the
                // process has ended, ReadToEnd below returns its whole output.
                server.Kill();
            }
            var mail = server.StandardOutput.ReadToEnd();

            Assert.Single(System.Text.RegularExpressions.Regex.Matches(mail, "MESSAGE FOLLOWS"));
            Assert.Contains("From: me@example.org", mail);
            // The two TO lines end up in one To header, separated by a comma.
            Assert.Contains("To: a@example.org, b@example.org", mail);
            Assert.Contains("Cc: c@example.org", mail);
            Assert.Contains("Subject: Report: week 1", mail);
            // The file sets no priority, so this header comes from the program itself.
            Assert.Contains("X-Priority: 1", mail);
            Assert.Contains("text/html", mail);
            // Each BODY line is followed by <br/>. The colon in "10:30", like the one in the
            // subject, shows that only the key's own colon splits a line.
            Assert.Contains("Hello<br/>at 10:30<br/>", mail);
            Assert.Contains("filename=att.txt", mail);
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("attached")), mail);
            // An archived name gets an underscore and digits before its extension; the attachment
            // is archived the same way and is gone from its old place.
            Assert.Matches(@"^EMAIL1_\d+\.txt$", Archived("*").Single(f => f.StartsWith("EMAIL1")));
            Assert.Matches(@"^att_\d+\.txt$", Archived("*").Single(f => f.StartsWith("att")));
            Assert.False(File.Exists(attachment));
            Assert.EndsWith("Email sent :EMAIL1.txt", List.Items[0].ToString());
        }

        [Fact]
        public void RefusesFileWithoutToOrSubject()
        {
            // EMAIL1 has no TO line and EMAIL2 has an empty subject. Each pass handles one file
            // and refuses it.
            Queue("EMAIL1.txt", smtp.Configuration.Port, "SUBJ: Hello", "ATTACH: " + Attachment());
            Pass();
            Queue("EMAIL2.txt", smtp.Configuration.Port, "TO: you@example.org", "SUBJ: ", "ATTACH: " + Attachment());
            Pass();

            Assert.Empty(smtp.ReceivedEmail);
            Assert.Single(Archived("error_EMAIL1_*.txt"));
            Assert.Single(Archived("error_EMAIL2_*.txt"));
            // Both refused files take their attachments into the archive with them, each with the
            // error_ prefix.
            Assert.Equal(2, Archived("error_att_*.txt").Length);
            Assert.Contains("There is no Email (TO) address in this file", Log);
            Assert.Contains("There is no valid subject in this file", Log);

            // An attachment that is not there fails its move after the file is archived: logged.
            Queue("EMAIL3.txt", smtp.Configuration.Port, "SUBJ: Hello", "ATTACH: " + Path.Combine(work, "missing.txt"));
            Pass();
            Assert.Single(Archived("error_EMAIL3_*.txt"));
            Assert.Contains("FileNotFoundException", Log);
        }

        [Fact]
        public void FailureWhileSendingIsLoggedAndArchived()
        {
            var attachment = Attachment();
            // Port 40000 is above Int16.MaxValue (32767), so reading PORT overflows. The file is
            // archived as "error" plus its name with no underscore, and the attachment stays where
            // it was.
            Queue("EMAIL1.txt", 40000, "TO: you@example.org", "SUBJ: Hello", "ATTACH: " + attachment);
            Pass();
            Assert.Single(Archived("errorEMAIL1_*.txt"));
            Assert.True(File.Exists(attachment));
            Assert.Contains("OverflowException", Log);

            // A server that is down fails inside SendMail: logged, and the file archived as sent.
            Queue("EMAIL2.txt", FreePort(), "TO: you@example.org", "SUBJ: Hello");
            Pass();
            Assert.Single(Archived("EMAIL2_*.txt"));
            Assert.Contains("SmtpException", Log);
            Assert.EndsWith("Email sent :EMAIL2.txt", List.Items[0].ToString());

            // Keys left out of a file take their defaults, not the values of another file in the
            // pass: EMAIL3 goes out from the default sender and EMAIL4 to the closed port 25.
            Queue("EMAIL3.txt", smtp.Configuration.Port, "TO: you@example.org", "SUBJ: Hello");
            File.WriteAllLines(Path.Combine(form.mainpath, "EMAIL4.txt"), new[] {
                "SERVER: 127.0.0.1", "USEDEFAULTCREDENTIALS: false", "FROM: me@example.org", "TO: you@example.org", "SUBJ: Hello" });
            Pass();
            // Single also shows that EMAIL4 never reached the test server, even though EMAIL3 in
            // the same pass used its port.
            Assert.Equal("info@mailer.example", smtp.ReceivedEmail.Single().FromAddress.Address);
        }

        [Fact]
        public void LogPutsTimeFirstOrLastAndListKeepsNewestHundred()
        {
            List.Items.Add("oldest");
            form.LogToFile("message zero", 0);
            form.LogToFile("message one", 1);
            form.LogToFile("message two", 2);
            var lines = File.ReadAllLines(Path.Combine(form.mainpath, "errorlog", "log.txt"));
            // Type 0 writes date and time before the arrow, type 1 writes them after the message,
            // and type 2 matches type 0.
            Assert.Matches(@"^\S+ \S+ ==> message zero$", lines[0]);
            Assert.Matches(@"^message one ==> \S+ \S+$", lines[1]);
            Assert.Matches(@"^\S+ \S+ ==> message two$", lines[2]);

            // After these 100 calls the list has seen 104 entries (one added by hand and 103
            // logged), yet it holds only the newest 100. The dropped ones include the hand-added
            // entry.
            for (int i = 0; i < 100; i++)
            {
                form.LogToFile("again", 0);
            }
            Assert.Equal(100, List.Items.Count);
            Assert.DoesNotContain("oldest", List.Items.Cast<string>());
            // The newest entry sits at index 0, and a type 0 message shows this fixed text rather
            // than the message.
            Assert.EndsWith(", Error occured. See the log file.", List.Items[0].ToString());
        }

        [Fact]
        public void ButtonStopsAndStartsTheService()
        {
            var button = form.Controls.OfType<Button>().Single();
            // The timer is the Windows Forms Timer, so Enabled reflects whether the queue pass is
            // scheduled.
            var timer = (Timer)typeof(Form1).GetField("timerInvoker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            form.Show();
            // Once the form is shown, the service is running: the button's text offers to stop it,
            // its Tag is the string "1", and the timer is on.
            Assert.Equal(new object[] { "Stop the service...", "1", true }, new object[] { button.Text, button.Tag, timer.Enabled });

            // Each click flips all three values together, so a second click restores the running
            // state.
            button.PerformClick();
            Assert.Equal(new object[] { "Start the service...", "0", false }, new object[] { button.Text, button.Tag, timer.Enabled });

            button.PerformClick();
            Assert.Equal(new object[] { "Stop the service...", "1", true }, new object[] { button.Text, button.Tag, timer.Enabled });
        }
    }
}

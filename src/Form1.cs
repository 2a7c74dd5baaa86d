/*
 * Sends mail described by text files. Each pass creates the main folder if it is missing, then
 * reads every EMAIL*.txt file in it as KEY: value lines, checks it, fills in default SMTP settings
 * and hands it to SendMail. After each file, MoveFile renames the file into the backup folder with
 * a status prefix and a tick stamp, and takes its attachments along except on the "error" path.
 * LogToFile appends failures to errorlog\log.txt and adds a line to the list box, which also shows
 * sent notices. The timer starts a pass, and Form1_Load and the button turn the timer on or off,
 * keeping the state in the button's Tag.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;

namespace test1pp
{
    public partial class Form1 : Form
    {
        //SO FOLLOWING IS USED FOR WINDOWS FORM
        public string mainpath = @"C:\D3_Email";
        /// <summary>
        /// Subfolder of mainpath that MoveFile creates on its first move and fills with processed
        /// files and attachments.
        /// </summary>
        public string backupfolder = "Email_Backups";

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The designer sets a 1 ms interval, so once Form1_Load enables the timer the first tick
        /// comes almost at once. The interval is then raised to one minute before the pass runs.
        /// Because Application.Exit follows the pass, each launch processes the folder once and
        /// then closes.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            timerInvoker.Enabled = false;            
            // Interval is in milliseconds, so 1 minutes = 1*60*1000 = 60000
            timerInvoker.Interval = 1 * 1000 * 60;
            timerInvoker.Enabled = true;
            CheckDirectoryForFile();

            Application.Exit();            
        }

        /// <summary>
        /// Tag "0" means the timer is stopped and "1" means it is running. Each click starts or
        /// stops the timer and flips both the caption and the Tag.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {            
            if (button1.Tag == "0")
            {
                timerInvoker.Enabled = true;
                timerInvoker.Start();
                button1.Text = "Stop the service...";
                button1.Tag = "1";
            }
            else if (button1.Tag == "1")
            {
                timerInvoker.Stop();
                timerInvoker.Enabled = false;
                button1.Text = "Start the service...";
                button1.Tag = "0";
            }
        }

        /// <summary>
        /// For each file the order is: parse every line, reject the file if it has no TO address or
        /// no subject, apply defaults, send, log it in the list box, then archive it. Any exception
        /// in these steps ends up in the catch at the bottom of the loop.
        /// </summary>
        private void CheckDirectoryForFile()
        {
            //Email Params
            string emailserver = "", emailport = "", emailusername = "", emailpassword = "";
            string usedefaultcredentials = "", ssl = "", fromemail = "";
            ArrayList ToEmailAddressList = new ArrayList();
            ArrayList CCEmailAddressList = new ArrayList();
            string Subject = "";
            ArrayList attachmentList = new ArrayList();
            string Body = "";

            //IMPORTANT: IF THE BELOW DIRECTORY IS MISSING THEN SYSTEM WILL CREATE THE DIRECTORY
            //SO NO NEED TO CREATE IT MANUALLY
            if (!Directory.Exists(mainpath))
            {
                Directory.CreateDirectory(mainpath);
            }

            // Process the list of txt files found in the directory. 
            string[] emailFiles = System.IO.Directory.GetFiles(mainpath, "EMAIL*.txt");
            foreach (string currentFile in emailFiles)
            {
                // Every value is reset for each file, so a key that a file leaves out falls back
                // to its default and is not taken from the file before it.
                emailserver = ""; emailport = ""; emailusername = ""; emailpassword = "";
                usedefaultcredentials = ""; ssl = ""; fromemail = "";
                Subject = "";
                ToEmailAddressList.Clear();
                CCEmailAddressList.Clear();
                attachmentList.Clear();
                Body = "";                
                try
                {
                    if (currentFile.Length > 0)
                    {
                        //this will loop through all the text file recieved in the email folder
                        //then extract all the requred vairables
                        string[] lines = System.IO.File.ReadAllLines(currentFile);
                        foreach (string line in lines)
                        {
                            //to avoid index out of range, we jsut ignore lines that do not contain ':'
                            const Char delimiter = ':';
                            // Lines with no colon, such as blank lines, have fewer than two parts
                            // and are skipped.
                            if (line.Split(delimiter).Count() < 2)
                            {
                                continue;
                            }
                            // The key is the text before the first colon. The value is taken with
                            // Substring rather than Split, so a value may contain more colons.
                            // Keys that match no case below are ignored.
                            string type = line.Split(delimiter)[0].Trim();
                            switch (type)
                            {
                                // Each offset is the key's length plus one for the colon, so the
                                // key must start the line with the colon right after it. For
                                // example, "SERVER: smtp.host" gives Substring(7) = " smtp.host",
                                // which Trim turns into "smtp.host".
                                case "SERVER":
                                    emailserver = line.Substring(7, line.Length - 7).Trim();
                                    break;
                                case "PORT":
                                    emailport = line.Substring(5, line.Length - 5).Trim();
                                    break;
                                case "USERNAME":
                                    emailusername = line.Substring(9, line.Length - 9).Trim();
                                    break;
                                case "PASSWORD":
                                    emailpassword = line.Substring(9, line.Length - 9).Trim();
                                    break;
                                // 21 letters plus the colon give the offset 22.
                                case "USEDEFAULTCREDENTIALS":
                                    usedefaultcredentials = line.Substring(22, line.Length - 22).Trim();
                                    break;
                                case "SSL":
                                    ssl = line.Substring(4, line.Length - 4).Trim();
                                    break;
                                case "FROM":
                                    fromemail = line.Substring(5, line.Length - 5).Trim();
                                    break;
                                // TO, CC and ATTACH may repeat, and each line adds one entry to
                                // its list.
                                case "TO":
                                    ToEmailAddressList.Add(line.Substring(3, line.Length - 3).Trim());
                                    break;
                                case "CC":
                                    CCEmailAddressList.Add(line.Substring(3, line.Length - 3).Trim());
                                    break;
                                case "SUBJ":
                                    Subject = line.Substring(5, line.Length - 5).Trim();
                                    break;
                                case "ATTACH":
                                    attachmentList.Add(line.Substring(7, line.Length - 7).Trim());
                                    break;
                                // BODY lines are joined in file order, each followed by a break.
                                // For example, "BODY: Hi" and "BODY: there" give
                                // "Hi<br/>there<br/>".
                                case "BODY":
                                    Body = Body + line.Substring(5, line.Length - 5).Trim() + "<br/>";
                                    break;
                            }
                        }
                    }
                    if (currentFile.Trim().Length == 0)
                    {
                        LogToFile(currentFile + Environment.NewLine + "File length is 0.", 0);
                        MoveFile(currentFile, attachmentList, "error_");
                        break;
                    }
                    // A missing TO address or subject archives the file with the "error_" prefix,
                    // and its attachments are moved along with it.
                    if (ToEmailAddressList.Count == 0)
                    {
                        LogToFile(currentFile + Environment.NewLine + "There is no Email (TO) address in this file", 0);
                        MoveFile(currentFile, attachmentList, "error_");
                        break;
                    }
                    if (Subject.Trim() == "")
                    {
                        LogToFile(currentFile + Environment.NewLine + "There is no valid subject in this file", 0);
                        MoveFile(currentFile, attachmentList, "error_");
                        break;
                    }
                    Body = System.Text.RegularExpressions.Regex.Replace(Body, @"\r\n?|\n", "<br/>");

                    // Empty settings fall back to fixed defaults: the relay host, port 25, default
                    // credentials on, SSL off and a fixed sender.
                    if (emailserver.Trim() == "")
                    {
                        emailserver = "smtp01.relay.example";
                    }
                    // A port with any non-digit falls back to 25, so "58a" becomes "25".
                    if (emailport.Trim() == "" || !emailport.All(char.IsDigit))
                    {
                        emailport = "25";
                    }
                    if (emailusername.Trim() == "")
                    {
                        emailusername = "";
                    }
                    if (emailpassword.Trim() == "")
                    {
                        emailpassword = "";
                    }
                    if (usedefaultcredentials.Trim() == "")
                    {
                        usedefaultcredentials = "true";
                    }
                    if (ssl.Trim() == "")
                    {
                        ssl = "false";
                    }
                    if (fromemail.Trim() == "")
                    {
                        fromemail = "info@mailer.example";
                    }

                    // Convert.ToInt16 takes at most 32767. A port such as "70000" passes the digit
                    // check but throws OverflowException here, so the file goes to the catch below
                    // and is moved with the "error" prefix.
                    SendMail(Subject, Body, ToEmailAddressList, CCEmailAddressList, attachmentList,
                       emailserver, Convert.ToInt16(emailport), emailusername, emailpassword, usedefaultcredentials, ssl, fromemail);

                    // Newest entries go on top, and the oldest is dropped once there are more than
                    // 100.
                    listBox1.Items.Insert(0, DateTime.Now + ", Email sent :" + Path.GetFileName(currentFile));
                    if (listBox1.Items.Count > 100)
                    {
                        listBox1.Items.RemoveAt(listBox1.Items.Count - 1);
                    }                    
                    // An empty status gives a backup name with no prefix.
                    MoveFile(currentFile, attachmentList, "");
                }
                catch (Exception exc)
                {
                    // The prefix "error" with no underscore makes MoveFile leave the attachments
                    // in place. The "error_" prefix used above still archives them. A file that a
                    // move above has already archived is not moved again.
                    if (File.Exists(currentFile))
                    {
                        MoveFile(currentFile, attachmentList, "error");
                    }
                    LogToFile(exc.ToString(), 0);
                }
            }            
        }
        /// <summary>
        /// The backup name is status + base name + "_" + DateTime.Now.Ticks + extension. For
        /// example, "EMAILorder.txt" with status "error_" becomes
        /// "error_EMAILorder_&lt;ticks&gt;.txt" inside the backup folder.
        /// </summary>
        private void MoveFile(string file, ArrayList AttachmentList, string status)
        {
            if (!Directory.Exists(Path.Combine(mainpath, backupfolder)))
            {
                Directory.CreateDirectory(Path.Combine(mainpath, backupfolder));
            }
            // The tick stamp gives the same file name a new backup name each time it is archived.
            // File.Move throws if the target name already exists.
            System.IO.File.Move(file, Path.Combine(mainpath, backupfolder, string.Format("{0}{1}_{2}{3}", status, Path.GetFileNameWithoutExtension(file), DateTime.Now.Ticks.ToString(), Path.GetExtension(file))));

            //attachments are archived along with the file unless sending failed
            if (status != "error")
            {
                foreach (string attachment in AttachmentList)
                {
                    System.IO.File.Move(attachment, Path.Combine(mainpath, backupfolder, string.Format("{0}{1}_{2}{3}", status, Path.GetFileNameWithoutExtension(attachment), DateTime.Now.Ticks.ToString(), Path.GetExtension(attachment))));
                }
            }
        }
        /// <summary>
        /// Adds a notice to the list box, capped at 100 entries like the sent list, and then
        /// appends the message to the log file.
        /// </summary>
        public void LogToFile(string sErrMsg, int formatType)
        {
            listBox1.Items.Insert(0, DateTime.Now + ", Error occured. See the log file.");
            if (listBox1.Items.Count > 100)
            {
                listBox1.Items.RemoveAt(listBox1.Items.Count - 1);
            }

            // The date and time formats follow the current culture.
            var sTime = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();

            try
            {
                if (!Directory.Exists(Path.Combine(mainpath, "errorlog")))
                {
                    Directory.CreateDirectory(Path.Combine(mainpath, "errorlog"));
                }
                // The second argument opens the log in append mode, and the file is created if it
                // does not exist.
                StreamWriter sw = new StreamWriter(Path.Combine(mainpath, "errorlog", "log.txt"), true);
                // Type 1 writes the message before the time. Every other value, including 0,
                // writes the time first.
                if (formatType == 0)
                {
                    //we will be using the first format
                    sw.WriteLine(sTime + " ==> " + sErrMsg);
                }
                else if (formatType == 1)
                {
                    //we will be using the second format
                    sw.WriteLine(sErrMsg + " ==> " + sTime);
                }
                else
                {
                    //we will be using the first format
                    sw.WriteLine(sTime + " ==> " + sErrMsg);
                }
                sw.Flush();
                sw.Close();
            }
            catch
            {
                //do not do anything
            }
        }




        #region EMAIL SENDING FUNCTIONS
        /// <summary>
        /// The MailAddress and Attachment objects are built outside the try, so a bad address or a
        /// missing attachment file throws to CheckDirectoryForFile. Errors from the SSL and
        /// credential settings or from Send are logged here and are not rethrown.
        /// </summary>
        protected void SendMail(string Subject, string Body, ArrayList ToEmailAddressList, ArrayList CCEmailAddressList, ArrayList attachmentList,
        string emailserver, short emailport, string emailusername, string emailpassword, string usedefaultcredentials, string ssl, string fromemail)
        {
            //Initializing Message
            MailMessage message = new MailMessage();
            message.From = new MailAddress(fromemail);

            //To Email Accounts
            foreach (string toemail in ToEmailAddressList)
            {
                message.To.Add(new MailAddress(toemail));
            }

            //CC Email Accounts
            foreach (string ccemail in CCEmailAddressList)
            {
                message.CC.Add(new MailAddress(ccemail));
            }

            //Attachments
            foreach (string attachment in attachmentList)
            {
                message.Attachments.Add(new System.Net.Mail.Attachment(attachment));
            }

            message.Priority = MailPriority.High; message.IsBodyHtml = true;
            message.Subject = Subject;
            message.Body = Body;

            SmtpClient e_client = new SmtpClient(emailserver, emailport);
            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any case, with surrounding
                // spaces. Any other text throws FormatException, which the catch below logs, and
                // the message is then not sent.
                e_client.EnableSsl = Convert.ToBoolean(ssl);
                e_client.UseDefaultCredentials = Convert.ToBoolean(usedefaultcredentials);
                // Explicit credentials are used only when default credentials are off. An empty
                // username and password are passed as they are.
                if (e_client.UseDefaultCredentials == false)
                {
                    e_client.Credentials = new NetworkCredential(emailusername, emailpassword);
                }
                e_client.Send(message);
            }
            catch (Exception e)
            {
                LogToFile(e.ToString(), 0);
            }

            // Disposing the attachments closes the streams they hold on the files, and MoveFile
            // later moves those same files.
            foreach (System.Net.Mail.Attachment attachment in message.Attachments)
            {
                attachment.Dispose();
            }
            message.Dispose();
            e_client.Dispose();

        }
        #endregion
        /// <summary>
        /// The form starts in the running state, with the timer on and Tag "1", so the button's
        /// first click stops it.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            timerInvoker.Enabled = true;
            timerInvoker.Start();
            button1.Text = "Stop the service...";
            button1.Tag = "1";
        }             

    }
}

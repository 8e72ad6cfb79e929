/*
 * Lets the user load host names from a text file, pick some of them, choose one of three fixed WQL
 * queries and run it against each picked host with optional domain credentials. Loading a file
 * appends its lines to the host list and rebuilds one button per host. Clicking a host button adds
 * that host to the selection list box, or removes it if it is already there. A query button stores
 * its WQL text in selectedQuery. Running copies the credential boxes into fields, then RunWMIQuery
 * connects to root\cimv2 on each selected host and returns every result object as MOF text, or an
 * error line, and the combined text fills the output box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Management;
using System.Text;
using System.IO;
using System.Drawing;

namespace WMICommand
{
    public class MainForm : Form
    {
        /// <summary>
        /// These are copied from the text boxes at the start of each run and read by RunWMIQuery,
        /// so a run uses the values typed before that click.
        /// </summary>
        private string domain;
        private string username;
        private string password;
        /// <summary>
        /// This is null until a query button is clicked, and a run stops with a message while it is
        /// null or empty.
        /// </summary>
        private string selectedQuery;

        private FlowLayoutPanel flowLayoutPanelHosts;
        private ListBox listBoxSelectedHosts;
        private TextBox txtDomain;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button btnLoadHosts;
        private Button btnRunQueries;
        private FlowLayoutPanel flowLayoutPanelQueries;
        private Label lblSelectedQuery;
        private TextBox txtQueryOutput;

        /// <summary>
        /// The list grows with every file loaded and is never cleared, so loading the same file
        /// twice lists each host twice.
        /// </summary>
        private List<string> hosts = new List<string>();

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Controls sit at fixed pixel positions. Each credential box starts with its hint in gray,
        /// and the Enter and Leave handlers swap between the hint and typed text.
        /// </summary>
        private void InitializeComponent()
        {
            this.flowLayoutPanelHosts = new FlowLayoutPanel();
            this.listBoxSelectedHosts = new ListBox();
            this.txtDomain = new TextBox();
            this.txtUsername = new TextBox();
            this.txtPassword = new TextBox();
            this.btnLoadHosts = new Button();
            this.btnRunQueries = new Button();
            this.flowLayoutPanelQueries = new FlowLayoutPanel();
            this.lblSelectedQuery = new Label();
            this.txtQueryOutput = new TextBox();
            this.SuspendLayout();

            // flowLayoutPanelHosts
            this.flowLayoutPanelHosts.Location = new System.Drawing.Point(12, 12);
            this.flowLayoutPanelHosts.Name = "flowLayoutPanelHosts";
            this.flowLayoutPanelHosts.Size = new System.Drawing.Size(776, 200);
            this.flowLayoutPanelHosts.TabIndex = 0;

            // listBoxSelectedHosts
            this.listBoxSelectedHosts.FormattingEnabled = true;
            this.listBoxSelectedHosts.Location = new System.Drawing.Point(12, 218);
            this.listBoxSelectedHosts.Name = "listBoxSelectedHosts";
            this.listBoxSelectedHosts.Size = new System.Drawing.Size(200, 95);
            this.listBoxSelectedHosts.TabIndex = 1;

            // txtDomain
            this.txtDomain.Location = new System.Drawing.Point(12, 319);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(100, 20);
            this.txtDomain.TabIndex = 2;
            this.txtDomain.Text = "Domain";
            this.txtDomain.ForeColor = System.Drawing.Color.Gray;
            this.txtDomain.Enter += RemovePlaceholderText;
            this.txtDomain.Leave += AddPlaceholderText;

            // txtUsername
            this.txtUsername.Location = new System.Drawing.Point(118, 319);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(100, 20);
            this.txtUsername.TabIndex = 3;
            this.txtUsername.Text = "Username";
            this.txtUsername.ForeColor = System.Drawing.Color.Gray;
            this.txtUsername.Enter += RemovePlaceholderText;
            this.txtUsername.Leave += AddPlaceholderText;

            // txtPassword
            this.txtPassword.Location = new System.Drawing.Point(224, 319);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(100, 20);
            this.txtPassword.TabIndex = 4;
            this.txtPassword.Text = "Password";
            this.txtPassword.ForeColor = System.Drawing.Color.Gray;
            this.txtPassword.UseSystemPasswordChar = false;
            this.txtPassword.Enter += RemovePlaceholderText;
            this.txtPassword.Leave += AddPlaceholderText;

            // btnLoadHosts
            this.btnLoadHosts.Location = new System.Drawing.Point(330, 317);
            this.btnLoadHosts.Name = "btnLoadHosts";
            this.btnLoadHosts.Size = new System.Drawing.Size(75, 23);
            this.btnLoadHosts.TabIndex = 5;
            this.btnLoadHosts.Text = "Load Hosts";
            this.btnLoadHosts.UseVisualStyleBackColor = true;
            this.btnLoadHosts.Click += new EventHandler(this.btnLoadHosts_Click);

            // btnRunQueries
            this.btnRunQueries.Location = new System.Drawing.Point(411, 317);
            this.btnRunQueries.Name = "btnRunQueries";
            this.btnRunQueries.Size = new System.Drawing.Size(75, 23);
            this.btnRunQueries.TabIndex = 6;
            this.btnRunQueries.Text = "Run Queries";
            this.btnRunQueries.UseVisualStyleBackColor = true;
            this.btnRunQueries.Click += new EventHandler(this.btnRunQueries_Click);

            // flowLayoutPanelQueries
            this.flowLayoutPanelQueries.Location = new System.Drawing.Point(12, 350);
            this.flowLayoutPanelQueries.Name = "flowLayoutPanelQueries";
            this.flowLayoutPanelQueries.Size = new System.Drawing.Size(776, 100);
            this.flowLayoutPanelQueries.TabIndex = 7;
            this.AddQueryButtons();

            // lblSelectedQuery
            this.lblSelectedQuery.Location = new System.Drawing.Point(12, 470);
            this.lblSelectedQuery.Name = "lblSelectedQuery";
            this.lblSelectedQuery.Size = new System.Drawing.Size(776, 20);
            this.lblSelectedQuery.TabIndex = 8;
            this.lblSelectedQuery.Text = "Selected Query: None";

            // txtQueryOutput
            this.txtQueryOutput.Location = new System.Drawing.Point(12, 500);
            this.txtQueryOutput.Multiline = true;
            this.txtQueryOutput.Name = "txtQueryOutput";
            this.txtQueryOutput.ScrollBars = ScrollBars.Vertical;
            this.txtQueryOutput.Size = new System.Drawing.Size(776, 150);
            this.txtQueryOutput.TabIndex = 9;
            this.txtQueryOutput.ReadOnly = true;

            // MainForm
            this.ClientSize = new System.Drawing.Size(800, 670);
            this.Controls.Add(this.txtQueryOutput);
            this.Controls.Add(this.lblSelectedQuery);
            this.Controls.Add(this.flowLayoutPanelQueries);
            this.Controls.Add(this.btnRunQueries);
            this.Controls.Add(this.btnLoadHosts);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.listBoxSelectedHosts);
            this.Controls.Add(this.flowLayoutPanelHosts);
            this.Name = "MainForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void AddQueryButtons()
        {
            // Keys become the button captions, and values become the WQL text carried in each
            // button's Tag.
            var queries = new Dictionary<string, string>
            {
                { "Win32_Process", "SELECT * FROM Win32_Process" },
                { "Win32_OperatingSystem", "SELECT * FROM Win32_OperatingSystem" },
                { "Win32_ComputerSystem", "SELECT * FROM Win32_ComputerSystem" }
            };

            foreach (var query in queries)
            {
                var button = new Button
                {
                    Text = query.Key,
                    Tag = query.Value, // Store the WQL query here
                    Width = 150,
                    Height = 30
                };
                button.Click += QueryButton_Click;
                flowLayoutPanelQueries.Controls.Add(button);
            }
        }

        private void QueryButton_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                // Only the query text is kept, and the label shows the caption so the user can see
                // which query is active.
                selectedQuery = button.Tag as string;
                lblSelectedQuery.Text = "Selected Query: " + button.Text;
            }
        }

        private void btnLoadHosts_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Every line becomes a host entry, blank ones included, and a blank line gives
                    // a button with no caption.
                    string[] lines = File.ReadAllLines(dialog.FileName);
                    hosts.AddRange(lines);
                    DisplayHosts();
                }
            }
        }

        private void DisplayHosts()
        {
            // The panel is rebuilt from the whole list each time, so earlier buttons are not
            // repeated; the removed ones are disposed.
            Control[] oldButtons = new Control[flowLayoutPanelHosts.Controls.Count];
            flowLayoutPanelHosts.Controls.CopyTo(oldButtons, 0);
            flowLayoutPanelHosts.Controls.Clear();
            foreach (Control oldButton in oldButtons)
            {
                oldButton.Dispose();
            }
            foreach (string host in hosts)
            {
                Button hostButton = new Button
                {
                    Text = host,
                    Width = 100,
                    Height = 100
                };
                hostButton.Click += HostButton_Click;
                flowLayoutPanelHosts.Controls.Add(hostButton);
            }
        }

        private void HostButton_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                string hostName = button.Text;
                // Membership is checked by host text, so two buttons with the same name toggle one
                // shared entry: clicking the first adds it, and clicking the second removes it.
                if (listBoxSelectedHosts.Items.Contains(hostName))
                {
                    listBoxSelectedHosts.Items.Remove(hostName);
                }
                else
                {
                    listBoxSelectedHosts.Items.Add(hostName);
                }
            }
        }

        private void btnRunQueries_Click(object sender, EventArgs e)
        {
            // Field values are copied as they stand when the button is clicked. A field still
            // showing its gray hint passes empty text.
            domain = txtDomain.ForeColor == Color.Gray ? "" : txtDomain.Text;
            username = txtUsername.ForeColor == Color.Gray ? "" : txtUsername.Text;
            password = txtPassword.ForeColor == Color.Gray ? "" : txtPassword.Text;

            // This check runs after the credentials are copied. With a query chosen but no hosts
            // selected, the output box is just cleared.
            if (string.IsNullOrEmpty(selectedQuery))
            {
                MessageBox.Show("Please select a query to run.");
                return;
            }

            StringBuilder allResults = new StringBuilder();

            // Hosts are queried one after another on the UI thread, so the window does not respond
            // until the last host returns. Each host's block is a heading line, its result text,
            // then a blank line.
            foreach (string host in listBoxSelectedHosts.Items)
            {
                allResults.AppendLine("Results for " + host + ":");
                string result = RunWMIQuery(host, selectedQuery);
                allResults.AppendLine(result);
                allResults.AppendLine();
            }

            txtQueryOutput.Text = allResults.ToString();
        }

        private string RunWMIQuery(string host, string query)
        {
            StringBuilder result = new StringBuilder();
            // With domain CORP and username admin, the login becomes CORP\admin. With an empty
            // domain, the username is passed alone.
            ConnectionOptions options = new ConnectionOptions
            {
                Username = domain == "" ? username : domain + "\\" + username,
                Password = password,
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                EnablePrivileges = true
            };

            // For host srv1, the scope path is \\srv1\root\cimv2.
            ManagementScope scope = new ManagementScope(@"\\" + host + @"\root\cimv2", options);
            // Any exception from connecting, querying or reading results lands in the catch, which
            // reports it as a connection failure. Lines appended before the failure stay in the
            // output.
            try
            {
                scope.Connect();
                ObjectQuery objectQuery = new ObjectQuery(query);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery))
                using (ManagementObjectCollection managementObjects = searcher.Get())
                {
                    foreach (ManagementObject managementObject in managementObjects)
                    {
                        // Each object is disposed once its MOF text has been appended.
                        using (managementObject)
                        {
                            result.AppendLine(managementObject.GetText(TextFormat.Mof));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.AppendLine("Failed to connect to " + host + ": " + ex.Message);
            }

            return result.ToString();
        }

        private void RemovePlaceholderText(object sender, EventArgs e)
        {
            var textBox = sender as TextBox;
            // Gray marks a box that still shows its hint, so typed text is not wiped when the box
            // is entered again.
            if (textBox != null && textBox.ForeColor == Color.Gray)
            {
                textBox.Text = "";
                textBox.ForeColor = Color.Black;

                if (textBox == txtPassword)
                {
                    // Masking is switched on only once real input begins, so the hint word stays
                    // readable.
                    textBox.UseSystemPasswordChar = true;
                }
            }
        }

        private void AddPlaceholderText(object sender, EventArgs e)
        {
            var textBox = sender as TextBox;
            // A box left empty or whitespace-only gets its hint back in gray, and is read as empty
            // again.
            if (textBox != null && string.IsNullOrWhiteSpace(textBox.Text))
            {
                // Setting gray here makes btnRunQueries_Click read the box as empty.
                textBox.ForeColor = Color.Gray;
                if (textBox == txtDomain)
                {
                    textBox.Text = "Domain";
                }
                else if (textBox == txtUsername)
                {
                    textBox.Text = "Username";
                }
                else if (textBox == txtPassword)
                {
                    textBox.Text = "Password";
                    textBox.UseSystemPasswordChar = false;
                }
            }
        }
    }
}

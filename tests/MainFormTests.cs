using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WMICommand.Tests
{
    // Drives MainForm as Program creates it, through its named controls, on the display.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of this class for each test, so every test starts with its
        /// own empty form, closed again in Dispose.
        /// </summary>
        private readonly MainForm form = new MainForm();

        public MainFormTests()
        {
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
        }

        private T Find<T>(string name) where T : Control
        {
            // Nested containers are searched too; [0] throws IndexOutOfRangeException when no
            // control has the name.
            return (T)form.Controls.Find(name, true)[0];
        }

        private Button[] Buttons(string panel)
        {
            // Buttons come back in the panel's child order, and any child that is not a button
            // makes Cast throw.
            return Find<FlowLayoutPanel>(panel).Controls.Cast<Button>().ToArray();
        }

        // Clicks the button, and lets the modal window that it opens be handled by onDialog.
        private void ClickWithDialog(string button, Action<Form> onDialog)
        {
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                // Stopping first makes the handler run once, even if onDialog takes longer than
                // the 200 ms interval.
                timer.Stop();
                // Single throws unless exactly one other form, the dialog, is open when the tick
                // fires.
                onDialog(Application.OpenForms.Cast<Form>().Single(f => f != form));
            };
            timer.Start();
            Find<Button>(button).PerformClick();
        }

        private void LoadHosts(params string[] names)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, names);
            ClickWithDialog("btnLoadHosts", dialog =>
            {
                // The focused control is taken to be the file-name box; clicking Open must close
                // the dialog for PerformClick in LoadHosts to return.
                dialog.ActiveControl.Text = path;
                dialog.Controls.Cast<Control>().OfType<Button>().Single(b => b.Text == "Open").PerformClick();
            });
            File.Delete(path);
        }

        private string RunQueries(string query, params string[] hosts)
        {
            LoadHosts(hosts);
            // Clicking toggles selection, so on a fresh form every loaded host ends up selected,
            // for example both localhost and no-such-host.
            foreach (Button host in Buttons("flowLayoutPanelHosts"))
            {
                host.PerformClick();
            }
            Buttons("flowLayoutPanelQueries").Single(b => b.Text == query).PerformClick();
            Find<Button>("btnRunQueries").PerformClick();
            // The text is read at once, so the run must finish inside the button's click handler.
            return Find<TextBox>("txtQueryOutput").Text;
        }

        [Fact]
        public void LoadHostsShowsOneButtonPerNameInFileOrderAndAppends()
        {
            LoadHosts("PC01", "PC02");
            // The second load appends, and a repeated name such as PC01 gets a second button.
            LoadHosts("PC03", "PC01");

            Assert.Equal(new[] { "PC01", "PC02", "PC03", "PC01" }, Buttons("flowLayoutPanelHosts").Select(b => b.Text));
        }

        [Fact]
        public void ClickingAHostTogglesItsSelection()
        {
            LoadHosts("PC01", "PC02");
            var selected = Find<ListBox>("listBoxSelectedHosts").Items;

            Buttons("flowLayoutPanelHosts")[1].PerformClick();
            Assert.Equal(new object[] { "PC02" }, selected.Cast<object>());
            Buttons("flowLayoutPanelHosts")[1].PerformClick();
            Assert.Empty(selected);
        }

        [Fact]
        public void QueryButtonNamesItsClassAndIsTheQueryThatRuns()
        {
            string output = RunQueries("Win32_OperatingSystem", "localhost");

            Assert.Equal("Selected Query: Win32_OperatingSystem", Find<Label>("lblSelectedQuery").Text);
            Assert.Contains("instance of Win32_OperatingSystem", output);
        }

        [Fact]
        public void RunQueriesShowsEachHostsResultsOrItsFailure()
        {
            string output = RunQueries("Win32_ComputerSystem", "localhost", "no-such-host");

            // Joined with NewLine, so these lines must appear together and in this order; on a
            // machine named BOX the last one is a tab, then Name = "BOX";.
            Assert.Contains(string.Join(Environment.NewLine, "Results for localhost:", "instance of Win32_ComputerSystem",
                "{", "\tName = \"" + Environment.MachineName + "\";"), output);
            // Text after ": " is not checked, so any error message may follow it.
            Assert.Contains(string.Join(Environment.NewLine, "Results for no-such-host:", "Failed to connect to no-such-host: "), output);
            // The credential fields were left showing their hints, so no domain, user or password is passed.
            Assert.All(new[] { "domain", "username", "password" }, name =>
                Assert.Equal("", typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)));
        }

        [Fact]
        public void RunQueriesWithNoQueryChosenAsksForOneAndKeepsTheOutput()
        {
            var output = Find<TextBox>("txtQueryOutput");
            // Preset text shows that the run stops before it touches the output box.
            output.Text = "earlier";
            string message = null;

            // Under Mono the message box is a form that keeps its text in msgbox_text.
            ClickWithDialog("btnRunQueries", dialog =>
            {
                message = (string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                dialog.Close();
            });

            Assert.Equal("Please select a query to run.", message);
            Assert.Equal("earlier", output.Text);
        }

        [Fact]
        public void HintFieldsClearOnEntryComeBackWhenLeftBlankAndMaskThePassword()
        {
            var domain = Find<TextBox>("txtDomain");
            var password = Find<TextBox>("txtPassword");

            form.ActiveControl = domain;
            Assert.Equal("", domain.Text);
            domain.Text = "CORP";
            form.ActiveControl = password;
            Assert.True(password.UseSystemPasswordChar);
            // A single space counts as blank: leaving the box restores the Password hint and turns
            // masking off, as checked below.
            password.Text = " ";
            form.ActiveControl = domain;
            Assert.Equal("CORP", domain.Text);
            Assert.Equal("Password", password.Text);
            Assert.False(password.UseSystemPasswordChar);
            domain.Text = "";
            form.ActiveControl = password;
            Assert.Equal("Domain", domain.Text);
        }
    }
}

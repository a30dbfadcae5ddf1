using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InsertFilesIntoDatabase;
using Mono.Data.Sqlite;
using SqlServerStandIn;
using Xunit;

// The window tests drive one X display and its message loop: one class, so they never run at once.
public class WindowTests : IDisposable
{
    private const string Secret = "Str0ng;Secret";
    /// <summary>
    /// A random folder name gives each test its own database file, so rows from one test never show
    /// in another.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly SqlServer server;
    private readonly InsertFileIntoDatabase window = new InsertFileIntoDatabase();

    public WindowTests()
    {
        // Port 0 lets the system pick a free port, which server.Port reads back below; the new
        // folder means the database is built from the script each time.
        server = new SqlServer(0, data, Secret, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FullTextSearchSample.sql") });
        server.Start();
        window.Show();
        Box("DatabaseServer").Text = "localhost," + server.Port;
        Box("Password").Text = Secret;
    }

    public void Dispose()
    {
        window.Dispose();
        server.Stop();
        Directory.Delete(data, true);
    }

    [Fact]
    public void StartShowsTheMachineNameAsServer()
    {
        string shown = null;
        Answer(form =>
        {
            shown = form.Controls["DatabaseServer"].Text;
            form.Close();
        }, () => typeof(InsertFileIntoDatabase).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        Assert.Equal(Environment.MachineName, shown);
    }

    [Fact]
    public void BrowsePutsTheChosenFileIntoFileToInsert()
    {
        string chosen = Path.Combine(data, "chosen.txt");
        File.WriteAllText(chosen, "");
        Answer(dialog =>
        {
            // The file dialog's one editable (DropDown) combo box is taken as its file-name box.
            All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = chosen;
            All(dialog).OfType<Button>().First(button => button.Text == "Open").PerformClick();
        }, ((Button)window.Controls["Browse"]).PerformClick);
        Assert.Equal(chosen, Box("FileToInsert").Text);
    }

    [Fact]
    public void CloseClosesTheWindow()
    {
        ((Button)window.Controls["CloseButton"]).PerformClick();
        Assert.True(window.IsDisposed);
    }

    [Fact]
    public void InsertStoresTheBytesAndExtension()
    {
        byte[] bytes = new byte[300000];
        // A fixed seed makes the bytes repeatable, and 300000 bytes cannot fit in one 4096-byte
        // packet, so the upload spans many packets.
        new Random(1).NextBytes(bytes);
        string file = Path.Combine(data, "report.pdf");
        File.WriteAllBytes(file, bytes);
        Box("FileToInsert").Text = file;
        Assert.Equal("File has been added successfully into the database.", Insert());
        object[] row = Assert.Single(Rows());
        Assert.Equal(bytes, row[0]);
        Assert.Equal(".pdf", row[1]);
    }

    [Fact]
    public void InsertShowsEachErrorAndAddsNoRow()
    {
        string missing = Path.Combine(data, "missing.txt");
        Box("FileToInsert").Text = missing;
        Assert.Contains(missing, Insert());

        // An existing file, so the next failure comes from the wrong password rather than from
        // reading the file.
        Box("FileToInsert").Text = typeof(WindowTests).Assembly.Location;
        Box("Password").Text = "wrong";
        Assert.StartsWith("Login failed for user 'sa'.", Insert());

        Box("Password").Text = Secret;
        Box("DatabaseTable").Text = "Nowhere";
        Assert.Contains("no such table: Nowhere", Insert());
        // None of the three failed attempts may have added a row.
        Assert.Empty(Rows());
    }

    [Fact]
    public void InsertReachesABracketedTableQualifiedWithDbo()
    {
        Box("FileToInsert").Text = typeof(WindowTests).Assembly.Location;
        Box("DatabaseTable").Text = "dbo.[DocumentLibrary]";
        Assert.Equal("File has been added successfully into the database.", Insert());
        Assert.Equal(".dll", Assert.Single(Rows())[1]);
    }

    private Control Box(string name)
    {
        return window.Controls[name];
    }

    // Clicks Insert and returns the text of the message box it shows, closing the box.
    private string Insert()
    {
        string message = null;
        Answer(box =>
        {
            // The box's text is read by reflection from its non-public field msgbox_text.
            message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Close();
        }, ((Button)window.Controls["InsertButton"]).PerformClick);
        return message;
    }

    // Runs `act`; the first other form that it shows, modal or not, is handed to `answer`.
    private void Answer(Action<Form> answer, Action act)
    {
        // A Windows Forms timer ticks on the message loop, so it still fires while act blocks in a
        // modal dialog's own loop; it is stopped before answer runs, so answer gets only one form.
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window && form.Visible);
            if (shown != null)
            {
                timer.Stop();
                answer(shown);
            }
        };
        timer.Start();
        act();
        // If act shows no other form, answer is never called and the timer is simply discarded.
        timer.Dispose();
    }

    private static IEnumerable<Control> All(Control parent)
    {
        // Depth-first: each child comes before its own descendants.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    private List<object[]> Rows()
    {
        List<object[]> rows = new List<object[]>();
        using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(data, "FullTextSearchSample.db")))
        using (SqliteCommand select = new SqliteCommand("SELECT DocumentImage, DocumentType FROM DocumentLibrary", db))
        {
            db.Open();
            using (SqliteDataReader reader = select.ExecuteReader())
            {
                while (reader.Read())
                    rows.Add(new object[] { reader[0], reader[1] });
            }
        }
        return rows;
    }
}

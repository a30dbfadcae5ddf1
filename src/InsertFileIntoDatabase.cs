/*
 * A Windows Forms dialog that reads a chosen file into memory and inserts its bytes and extension
 * as one row of a SQL Server table, with the server, login, database, table and column names all
 * typed in by the user. The Browse handler fills the file path, and the Insert handler does all
 * the work: it builds the connection string, the INSERT text and the parameters, reads the file,
 * then opens the connection and executes. Errors at any step are shown in a message box instead of
 * being thrown.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace InsertFilesIntoDatabase
{
    public class InsertFileIntoDatabase : Form
    {
        #region Constants

        private const string InsertStatement = "INSERT INTO {0} ({1},{2}) VALUES(@FileData,@Extension)";
        private const string FilterString = "All (*.*)|*.*";
        private const string OpenTitle = "Select file to insert";
        private const string InsertCompleted = "File has been added successfully into the database.";

        #endregion

        #region Fields

        private Label DatabaseServerLabel;
        private Label UsernameLabel;
        private Label PasswordLabel;
        private Label DatabaseTableLabel;
        private Label FileColumnNameLabel;
        private Label FileToInsertLabel;
        private Label ExtensionColumnNameLabel;
        private TextBox DatabaseServer;
        private TextBox UserName;
        private TextBox Password;
        private TextBox DatabaseTable;
        private TextBox FileColumnName;
        private TextBox ExtensionColumnName;
        private TextBox FileToInsert;
        private Button Browse;
        private Label DatabaseNameLabel;
        private TextBox DatabaseName;
        private Button InsertButton;
        private Button CloseButton;
        private IContainer components = null;

        #endregion

        #region Constructors

        public InsertFileIntoDatabase()
        {
            InitializeComponent();
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposes the designer container only when called from Dispose(), not from the finalizer.
        /// </summary>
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
            this.DatabaseServerLabel = new Label();
            this.UsernameLabel = new Label();
            this.PasswordLabel = new Label();
            this.DatabaseTableLabel = new Label();
            this.FileColumnNameLabel = new Label();
            this.FileToInsertLabel = new Label();
            this.ExtensionColumnNameLabel = new Label();
            this.DatabaseServer = new TextBox();
            this.UserName = new TextBox();
            this.Password = new TextBox();
            this.DatabaseTable = new TextBox();
            this.FileColumnName = new TextBox();
            this.ExtensionColumnName = new TextBox();
            this.FileToInsert = new TextBox();
            this.Browse = new Button();
            this.DatabaseNameLabel = new Label();
            this.DatabaseName = new TextBox();
            this.InsertButton = new Button();
            this.CloseButton = new Button();
            this.SuspendLayout();
            // 
            // DatabaseServerLabel
            // 
            this.DatabaseServerLabel.AutoSize = true;
            this.DatabaseServerLabel.Location = new Point(13, 13);
            this.DatabaseServerLabel.Name = "DatabaseServerLabel";
            this.DatabaseServerLabel.Size = new Size(83, 13);
            this.DatabaseServerLabel.TabIndex = 0;
            this.DatabaseServerLabel.Text = "Database Server";
            // 
            // UsernameLabel
            // 
            this.UsernameLabel.AutoSize = true;
            this.UsernameLabel.Location = new Point(13, 42);
            this.UsernameLabel.Name = "UsernameLabel";
            this.UsernameLabel.Size = new Size(51, 13);
            this.UsernameLabel.TabIndex = 2;
            this.UsernameLabel.Text = "Username";
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new Point(13, 71);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Size = new Size(49, 13);
            this.PasswordLabel.TabIndex = 4;
            this.PasswordLabel.Text = "Password";
            // 
            // DatabaseTableLabel
            // 
            this.DatabaseTableLabel.AutoSize = true;
            this.DatabaseTableLabel.Location = new Point(13, 128);
            this.DatabaseTableLabel.Name = "DatabaseTableLabel";
            this.DatabaseTableLabel.Size = new Size(75, 13);
            this.DatabaseTableLabel.TabIndex = 8;
            this.DatabaseTableLabel.Text = "Database table";
            // 
            // FileColumnNameLabel
            // 
            this.FileColumnNameLabel.AutoSize = true;
            this.FileColumnNameLabel.Location = new Point(13, 157);
            this.FileColumnNameLabel.Name = "FileColumnNameLabel";
            this.FileColumnNameLabel.Size = new Size(85, 13);
            this.FileColumnNameLabel.TabIndex = 10;
            this.FileColumnNameLabel.Text = "File column name";
            // 
            // FileToInsertLabel
            // 
            this.FileToInsertLabel.AutoSize = true;
            this.FileToInsertLabel.Location = new Point(12, 216);
            this.FileToInsertLabel.Name = "FileToInsertLabel";
            this.FileToInsertLabel.Size = new Size(59, 13);
            this.FileToInsertLabel.TabIndex = 14;
            this.FileToInsertLabel.Text = "File to insert";
            // 
            // ExtensionColumnNameLabel
            // 
            this.ExtensionColumnNameLabel.AutoSize = true;
            this.ExtensionColumnNameLabel.Location = new Point(13, 186);
            this.ExtensionColumnNameLabel.Name = "ExtensionColumnNameLabel";
            this.ExtensionColumnNameLabel.Size = new Size(115, 13);
            this.ExtensionColumnNameLabel.TabIndex = 12;
            this.ExtensionColumnNameLabel.Text = "Extension column name";
            // 
            // DatabaseServer
            // 
            this.DatabaseServer.Location = new Point(164, 10);
            this.DatabaseServer.Name = "DatabaseServer";
            this.DatabaseServer.Size = new Size(253, 20);
            this.DatabaseServer.TabIndex = 1;
            // 
            // UserName
            // 
            this.UserName.Location = new Point(164, 39);
            this.UserName.Name = "UserName";
            this.UserName.Size = new Size(253, 20);
            this.UserName.TabIndex = 3;
            this.UserName.Text = "sa";
            // 
            // Password
            // 
            this.Password.Location = new Point(164, 68);
            this.Password.Name = "Password";
            this.Password.PasswordChar = '?';
            this.Password.Size = new Size(253, 20);
            this.Password.TabIndex = 5;
            // 
            // DatabaseTable
            // 
            this.DatabaseTable.Location = new Point(164, 125);
            this.DatabaseTable.Name = "DatabaseTable";
            this.DatabaseTable.Size = new Size(253, 20);
            this.DatabaseTable.TabIndex = 9;
            this.DatabaseTable.Text = "DocumentLibrary";
            // 
            // FileColumnName
            // 
            this.FileColumnName.Location = new Point(164, 154);
            this.FileColumnName.Name = "FileColumnName";
            this.FileColumnName.Size = new Size(253, 20);
            this.FileColumnName.TabIndex = 11;
            this.FileColumnName.Text = "DocumentImage";
            // 
            // ExtensionColumnName
            // 
            this.ExtensionColumnName.Location = new Point(164, 183);
            this.ExtensionColumnName.Name = "ExtensionColumnName";
            this.ExtensionColumnName.Size = new Size(253, 20);
            this.ExtensionColumnName.TabIndex = 13;
            this.ExtensionColumnName.Text = "DocumentType";
            // 
            // FileToInsert
            // 
            this.FileToInsert.Location = new Point(164, 213);
            this.FileToInsert.Name = "FileToInsert";
            this.FileToInsert.Size = new Size(225, 20);
            this.FileToInsert.TabIndex = 15;
            // 
            // Browse
            // 
            this.Browse.Location = new Point(395, 213);
            this.Browse.Name = "Browse";
            this.Browse.Size = new Size(21, 21);
            this.Browse.TabIndex = 16;
            this.Browse.Text = "...";
            this.Browse.Click += new EventHandler(this.Browse_Click);
            // 
            // DatabaseNameLabel
            // 
            this.DatabaseNameLabel.AutoSize = true;
            this.DatabaseNameLabel.Location = new Point(13, 97);
            this.DatabaseNameLabel.Name = "DatabaseNameLabel";
            this.DatabaseNameLabel.Size = new Size(78, 13);
            this.DatabaseNameLabel.TabIndex = 6;
            this.DatabaseNameLabel.Text = "Database name";
            // 
            // DatabaseName
            // 
            this.DatabaseName.Location = new Point(164, 94);
            this.DatabaseName.Name = "DatabaseName";
            this.DatabaseName.Size = new Size(253, 20);
            this.DatabaseName.TabIndex = 7;
            this.DatabaseName.Text = "FullTextSearchSample";
            // 
            // InsertButton
            // 
            this.InsertButton.Location = new Point(103, 250);
            this.InsertButton.Name = "InsertButton";
            this.InsertButton.Size = new Size(75, 23);
            this.InsertButton.TabIndex = 17;
            this.InsertButton.Text = "&Insert";
            this.InsertButton.Click += new EventHandler(this.InsertButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.DialogResult = DialogResult.Cancel;
            this.CloseButton.Location = new Point(261, 250);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new Size(75, 23);
            this.CloseButton.TabIndex = 18;
            this.CloseButton.Text = "&Close";
            this.CloseButton.Click += new EventHandler(this.CloseButton_Click);
            // 
            // InsertFileIntoDatabase
            // 
            this.AcceptButton = this.InsertButton;
            this.CancelButton = this.CloseButton;
            this.ClientSize = new Size(429, 293);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.InsertButton);
            this.Controls.Add(this.DatabaseName);
            this.Controls.Add(this.DatabaseNameLabel);
            this.Controls.Add(this.Browse);
            this.Controls.Add(this.FileToInsert);
            this.Controls.Add(this.ExtensionColumnName);
            this.Controls.Add(this.FileColumnName);
            this.Controls.Add(this.DatabaseTable);
            this.Controls.Add(this.Password);
            this.Controls.Add(this.UserName);
            this.Controls.Add(this.DatabaseServer);
            this.Controls.Add(this.ExtensionColumnNameLabel);
            this.Controls.Add(this.FileToInsertLabel);
            this.Controls.Add(this.FileColumnNameLabel);
            this.Controls.Add(this.DatabaseTableLabel);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.UsernameLabel);
            this.Controls.Add(this.DatabaseServerLabel);
            this.Name = "InsertFileIntoDatabase";
            this.Text = "Insert file into database";
            this.Load += new EventHandler(this.InsertFileIntoDatabase_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Defaults the server box to the local machine name; the designer leaves it empty.
        /// </summary>
        private void InsertFileIntoDatabase_Load(object sender, EventArgs e)
        {
            DatabaseServer.Text = Environment.MachineName;
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The connection string uses SQL authentication from the user and password boxes, and the
        /// connection opens only after the file has been read.
        /// </summary>
        private void InsertButton_Click(object sender, EventArgs e)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = DatabaseServer.Text;
            builder.InitialCatalog = DatabaseName.Text;
            builder.UserID = UserName.Text;
            builder.Password = Password.Text;
            // Initialize the connection
            SqlConnection con = new SqlConnection(builder.ConnectionString);
            // The connection is created before the try block so the finally can close it even if
            // the command or the file read throws.
            try
            {
                // Initialize the SqlCommand and its associated parameters
                // Use the supplied database object, table, and column names in the insert statement
                // using string formats
                SqlCommand cmdInsert = new SqlCommand(String.Format(InsertStatement, QuoteIdentifier(DatabaseTable.Text), QuoteIdentifier(FileColumnName.Text), QuoteIdentifier(ExtensionColumnName.Text)));
                cmdInsert.Connection = con;
                // Set up SqlParameter objects which will be used to hold our
                // insert statement's input parameter values.
                SqlParameter paramFileData = new SqlParameter("@FileData", SqlDbType.Image);
                SqlParameter paramExtension = new SqlParameter("@Extension", SqlDbType.VarChar);
                // Add parameters to command, which will be passed to the insert statement
                cmdInsert.Parameters.Add(paramFileData);
                cmdInsert.Parameters.Add(paramExtension);

                // Open the file to insert
                // using a file stream
                FileStream fs = new FileStream(FileToInsert.Text, FileMode.Open, FileAccess.Read);
                byte[] bytes;
                // The file is read whole into one array.
                try
                {
                    // A file larger than an array or Int32 allows throws here, and the outer catch
                    // shows the message.
                    bytes = new byte[fs.Length] ;
                    fs.Read(bytes,0,Convert.ToInt32(fs.Length));
                }
                finally
                {
                    // The file is closed before the database is contacted, even if reading fails.
                    fs.Close();
                }

                // Set the parameters
                paramFileData.Value = bytes;
                paramFileData.Size = bytes.Length;
                // GetExtension keeps the leading dot, so "report.pdf" stores ".pdf".
                paramExtension.Value = Path.GetExtension(FileToInsert.Text);
                // Open DB connection
                con.Open();
                // Execute the insert statement
                cmdInsert.ExecuteNonQuery();
                // Reached only if ExecuteNonQuery did not throw; the caption is the form's title.
                MessageBox.Show(this, InsertCompleted, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Catches every failure, including a bad path, a login error or a missing table.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Close the connection
                // within a finally block
                con.Close();
            }
        }

        private void Browse_Click(object sender, EventArgs e)
        {
            // Open file dialog
            OpenFileDialog dlg = new OpenFileDialog();

            // Set filter options.
            dlg.AddExtension = false;
            // These checks apply only to the dialog; a path typed by hand is not checked until
            // FileStream opens it.
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.Filter = FilterString;
            dlg.RestoreDirectory = true;
            dlg.Title = OpenTitle;

            // Call the ShowDialog method to show the dialog box.
            if(dlg.ShowDialog(this) == DialogResult.OK)
            {
                FileToInsert.Text = dlg.FileName;
            }
        }

        #endregion

        #region Helpers

        // Wraps each part of a (possibly schema-qualified) name in brackets
        private static string QuoteIdentifier(string name)
        {
            // Each dot-separated part is handled alone, so "dbo.Docs" becomes "[dbo].[Docs]".
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // A part already wrapped in brackets is kept as typed; a lone "[" has length 1 and
                // still gets wrapped.
                if (!(part.Length > 1 && part.StartsWith("[") && part.EndsWith("]")))
                {
                    // Doubling "]" keeps a closing bracket inside the name from ending the
                    // identifier, so "Doc]s" becomes "[Doc]]s]".
                    part = "[" + part.Replace("]", "]]") + "]";
                }
                parts[i] = part;
            }
            return String.Join(".", parts);
        }

        #endregion

        #region Entry Point

        /// <summary>
        /// Windows Forms and the common file dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Runs the message loop until this form closes, through the Close button, Escape or
            // the window frame.
            Application.Run(new InsertFileIntoDatabase());
        }

        #endregion
    }
}

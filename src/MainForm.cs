/*
 * Shows a borderless window that collects a working folder, an optional target Word document and a
 * model choice. RunDescription checks the use counter and the license, then calls
 * ApplyDescription. ApplyDescription describes every supported file in the folder through
 * DescribeFile and ReadPdfDetails, and AppendToDocx adds the result to the end of
 * word/document.xml inside the DOCX zip. License state (use count, code, plan, expiry, last server
 * time) lives in a per-user text file, rewritten by SaveState after each success and each allowed
 * server check. The last folder and document are kept in a settings file beside the executable.
 * RunPortableApply and RunSelfTest reuse the same ApplyDescription and AppendToDocx path without
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Globalization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline;

namespace Dradatia.AddDoc {
    internal sealed class MainForm : Form {
        private const bool UnlimitedVersion = false;
        private const bool ActivationRequiredAtStartup = false;
        private const string InitialVersion = "trial";
        /// <summary>
        /// Number of successful runs allowed with no license code; RunDescription, IsLicensed and
        /// RefreshLicenseLabel all compare successfulUses against it.
        /// </summary>
        private const int FreeLimit = 5;
        /// <summary>
        /// Activating V10 does not reset the counter, so IsLicensed lets a V10 plan run while
        /// successfulUses stays below this plus FreeLimit, 55 runs in total counting the free ones.
        /// </summary>
        private const int V10PaidLimit = 50;
        private const string ActivationUrl = "https://licensing.example/_functions/addDocActivate";
        private const string CheckUrl = "https://licensing.example/_functions/addDocCheck";
        private const string RecordUrl = "https://licensing.example/_functions/addDocRecord";
        private const string RequestUrl = "https://licensing.example/add-doc";
        private readonly TextBox folderBox = new TextBox();
        private readonly TextBox documentBox = new TextBox();
        private readonly ComboBox modelBox = new ComboBox();
        private readonly CheckBox article83Box = new CheckBox();
        private readonly Label licenseLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly Label versionLabel = new Label();
        private readonly ToolTip toolTip = new ToolTip();
        private readonly string statePath;
        private readonly string portableStatePath;
        /// <summary>
        /// Counts every successful ApplyDescription run, free or paid. It is raised only after the
        /// document has been written, and SaveState persists it; failed runs leave it unchanged.
        /// </summary>
        private int successfulUses;
        private string licenseCode = "";
        /// <summary>
        /// Plan as last reported by the license server or loaded from disk; IsLicensed accepts it
        /// only when it equals the plan tag embedded in licenseCode.
        /// </summary>
        private string licensedPlan = "";
        private DateTime licensedUntil = DateTime.MinValue;
        /// <summary>
        /// Server time from the last allowed check; RunDescription refuses to run when the local
        /// clock reads more than five minutes earlier than this.
        /// </summary>
        private DateTime lastServerUtc = DateTime.MinValue;
        /// <summary>
        /// Fixed upper bound for time-based plans: IsLicensed rejects any licensedUntil that passes
        /// this moment by a second or more, whatever the server reported.
        /// </summary>
        private static readonly DateTime LicenseExpiry = new DateTime(2027, 1, 1);
        /// <summary>
        /// Codes look like ADD-V10-AB12-CD34-EF56: a plan tag followed by three groups of four
        /// letters or digits, matched case-insensitively over the whole string, with the plan tag
        /// captured as group 1.
        /// </summary>
        private static readonly Regex LicensePattern = new Regex(@"^ADD-(V10|V20|V01)-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Extensions that ApplyDescription lists, compared case-insensitively. .docx is included,
        /// so other Word files in the folder are described too; only the target document itself is
        /// left out.
        /// </summary>
        private static readonly HashSet<string> Supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".pdf", ".docx", ".txt", ".rtf", ".csv", ".json", ".xml", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif"
        };
        /// <summary>
        /// The order of steps matters: state is loaded first, BuildUi creates the boxes that
        /// LoadPortableSelection fills, and the arguments are applied after the saved selection so
        /// they override it. A model argument is used only when it equals one of the combo box
        /// items exactly; otherwise the first item stays selected.
        /// </summary>
        public MainForm(string initialFolder, string initialDocument, string initialModel, bool includeArticle83) {
            Text = "АС-ЕПЕП — Доказателства и модели (add_doc trial)";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Width = 760; Height = 245; MinimumSize = new Size(760, 225);
            // With no system border the window draws its own title bar in BuildUi; the blue back
            // colour showing through the 2-pixel padding serves as the frame.
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(68,136,204);
            Padding = new Padding(2);
            // License state is kept per user, while the last folder and document selection is
            // stored next to the executable.
            statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dradatia", "add_doc", "license.txt");
            portableStatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appl_doc.settings");
            LoadState();
            BuildUi();
            LoadPortableSelection();
            // Relative arguments are resolved against the current directory before being shown.
            if (!string.IsNullOrWhiteSpace(initialFolder)) folderBox.Text = Path.GetFullPath(initialFolder);
            if (!string.IsNullOrWhiteSpace(initialDocument)) documentBox.Text = Path.GetFullPath(initialDocument);
            if (!string.IsNullOrWhiteSpace(initialModel) && modelBox.Items.Contains(initialModel)) modelBox.SelectedItem = initialModel;
            if (includeArticle83) article83Box.Checked = true;
            // Runs last so the label reflects the loaded state and the controls already exist.
            RefreshLicenseLabel();
        }
        /// <summary>
        /// Builds the custom title bar with window buttons, a four-row input table and a status
        /// strip, and wires clicks to ChooseFolder, ChooseDocument, RunDescription and
        /// ShowHelpWindow.
        /// </summary>
        private void BuildUi() {
            Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(68, 136, 204) };
            PictureBox titleLogo = new PictureBox {
                Left = 5, Top = 4, Width = 26, Height = 26, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent, Image = Icon == null ? null : Icon.ToBitmap()
            };
            titleBar.Controls.Add(titleLogo);
            Label titleText = new Label {
                AutoSize = true, Left = 38, Top = 8, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Text = "АС-ЕПЕП · Доказателства и модели · add_doc " + InitialVersion
            };
            titleBar.Controls.Add(titleText);
            FlowLayoutPanel windowButtons = new FlowLayoutPanel {
                Dock = DockStyle.Right, Width = 166, Height = 34,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0), Padding = new Padding(0)
            };
            Button minimize = CreateTitleButton("\uE921");
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Button maximize = CreateTitleButton("\uE922");
            maximize.Click += delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
            Button close = CreateTitleButton("\uE8BB");
            close.Click += delegate { Close(); };
            versionLabel.Width = 52;
            versionLabel.Height = 34;
            versionLabel.Margin = new Padding(0);
            versionLabel.TextAlign = ContentAlignment.MiddleCenter;
            versionLabel.ForeColor = Color.FromArgb(220, 235, 249);
            versionLabel.Font = new Font("Segoe UI", 8.5F);
            versionLabel.Text = InitialVersion;
            // The panel flows left to right, so the version text sits to the left of minimize,
            // maximize and close.
            windowButtons.Controls.Add(versionLabel);
            windowButtons.Controls.Add(minimize);
            windowButtons.Controls.Add(maximize);
            windowButtons.Controls.Add(close);
            titleBar.Controls.Add(windowButtons);

            // The drag offset is the cursor position minus the form's top-left corner at
            // mouse-down, and Point.Empty means no drag is active. Example: form at (100,50) and a
            // press at (130,60) give (30,10); moving the cursor to (230,160) then places the form
            // at (200,150).
            Point dragOffset = Point.Empty;
            MouseEventHandler down = delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) dragOffset = new Point(Control.MousePosition.X - Left, Control.MousePosition.Y - Top);
            };
            MouseEventHandler move = delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left && dragOffset != Point.Empty)
                    Location = new Point(Control.MousePosition.X - dragOffset.X, Control.MousePosition.Y - dragOffset.Y);
            };
            MouseEventHandler stopDrag = delegate { dragOffset = Point.Empty; };
            // The title label gets the same handlers because it covers part of the bar and would
            // otherwise receive those mouse events itself.
            titleBar.MouseDown += down; titleBar.MouseMove += move; titleBar.MouseUp += stopDrag;
            titleText.MouseDown += down; titleText.MouseMove += move; titleText.MouseUp += stopDrag;

            TableLayoutPanel panel = new TableLayoutPanel {
                Dock = DockStyle.Top, BackColor = Color.White, Padding = new Padding(14,10,14,11), ColumnCount = 2, RowCount = 4,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 542));
            // Four auto-sized rows: folder, document, model options and the action row.
            for (int r = 0; r < 4; r++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The strip under the white table shows the remaining free runs and the last run's
            // status. It is added first so that it docks below the table.
            FlowLayoutPanel statusStrip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 19,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(10,1,0,0) };
            foreach (Label label in new[] { licenseLabel, statusLabel }) {
                label.AutoSize = true; label.ForeColor = Color.White; label.Font = new Font("Segoe UI", 8F);
                statusStrip.Controls.Add(label);
            }
            Controls.Add(statusStrip);
            // Docked controls added later are laid out first, so the title bar, added last, takes
            // the top edge above the table.
            Controls.Add(panel); Controls.Add(titleBar);
            AddLabel(panel, "➤ Работна папка:", 0);
            folderBox.Dock = DockStyle.Fill;
            folderBox.BorderStyle = BorderStyle.FixedSingle;
            folderBox.ReadOnly = false;
            folderBox.BackColor = Color.White;
            folderBox.Cursor = Cursors.IBeam;
            // Clicking the box opens the folder picker, but the text stays editable;
            // RunDescription trims and checks whatever it holds.
            folderBox.Click += delegate { ChooseFolder(); };
            toolTip.SetToolTip(folderBox, "Папката с доказателствата по текущата работа или дело");
            panel.Controls.Add(folderBox, 1, 0);
            AddLabel(panel, "Подготвян файл (.docx):", 1);
            documentBox.Dock = DockStyle.Fill;
            documentBox.BorderStyle = BorderStyle.FixedSingle;
            documentBox.Text = "";
            documentBox.ReadOnly = false;
            documentBox.BackColor = Color.White;
            documentBox.Cursor = Cursors.IBeam;
            documentBox.Click += delegate { ChooseDocument(); };
            toolTip.SetToolTip(documentBox, "Конкретният DOCX файл, в който се добавя описът");
            panel.Controls.Add(documentBox, 1, 1);
            AddLabel(panel, "Модул 1.2 · бланка:", 2);
            FlowLayoutPanel modelPanel = new FlowLayoutPanel { Dock = DockStyle.Fill,
                AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0,4,0,2) };
            modelBox.DropDownStyle = ComboBoxStyle.DropDownList; modelBox.Width = 105;
            // The selected item's text reaches ApplyDescription and appears only in the article 83
            // heading.
            modelBox.Items.AddRange(new object[] { "Модел 1", "Модел 2", "Модел 3" }); modelBox.SelectedIndex = 0;
            article83Box.AutoSize = true;
            article83Box.Text = "Липсва произнасяне по молба по чл. 83, ал. 2 ГПК";
            article83Box.Margin = new Padding(14,4,0,0);
            modelPanel.Controls.Add(modelBox); modelPanel.Controls.Add(article83Box);
            panel.Controls.Add(modelPanel, 1, 2);
            TableLayoutPanel actionPanel = new TableLayoutPanel { Dock = DockStyle.Fill,
                Height = 57, ColumnCount = 3, RowCount = 1, Margin = new Padding(0,8,0,2) };
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76)); // logo (65) + breathing room
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
            Button run = new Button { Text = "Добави описание", Width = 148, Height = 32,
                Anchor = AnchorStyles.Left, Margin = new Padding(0,0,12,0), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(68,136,204), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            run.FlatAppearance.BorderSize = 1;
            run.FlatAppearance.BorderColor = Color.FromArgb(242, 242, 242);
            // The rounded clip depends on the current width and height, so it is rebuilt on every
            // resize; the direct call covers the initial size.
            run.Resize += delegate { ApplyRoundedRegion(run, 9); };
            ApplyRoundedRegion(run, 9);
            run.Click += delegate { RunDescription(); };
            LinkLabel help = new LinkLabel { AutoSize = true, Text = "Portable · bookmarks · attachments",
                LinkColor = Color.FromArgb(68, 136, 204), ActiveLinkColor = Color.FromArgb(0, 70, 150),
                VisitedLinkColor = Color.FromArgb(68, 136, 204), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold | FontStyle.Underline),
                Cursor = Cursors.Hand, BackColor = Color.Transparent, Anchor = AnchorStyles.Left, Margin = new Padding(0,18,0,0) };
            help.LinkClicked += delegate { ShowHelpWindow(); };
            PictureBox logoPreview = new PictureBox { Width = 65, Height = 55,
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Anchor = AnchorStyles.Left,
                Margin = new Padding(0), Image = LoadEmbeddedLogo() };
            actionPanel.Controls.Add(logoPreview, 0, 0);
            actionPanel.Controls.Add(help, 1, 0);
            // Re-anchored right inside the fixed 154-pixel third column so the button sits against
            // the right edge.
            run.Anchor = AnchorStyles.Right; run.Margin = new Padding(0); actionPanel.Controls.Add(run, 2, 0);
            // The action row starts in column 0 and spans both columns, unlike the other rows,
            // whose inputs sit in column 1.
            panel.Controls.Add(actionPanel, 0, 3); panel.SetColumnSpan(actionPanel, 2);
        }
        /// <summary>
        /// Creates a flat, borderless 38×34 caption button that darkens on hover; TabStop is off so
        /// keyboard focus skips it.
        /// </summary>
        private static Button CreateTitleButton(string text) {
            Button button = new Button {
                Text = text,
                Width = 38, Height = 34, Margin = new Padding(0), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(68, 136, 204),
                ForeColor = Color.White,
                Font = new Font("Segoe MDL2 Assets", 9F), TabStop = false,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 81, 139);
            return button;
        }
        /// <summary>
        /// Loads the logo resource and crops away transparent margins by keeping the bounding box
        /// of pixels whose alpha is above 10. Example: in a 100×80 image whose visible pixels span
        /// x 10..89 and y 5..74, the result is an 80×70 clone taken from (10,5). A missing resource
        /// or any failure yields null.
        /// </summary>
        private static Image LoadEmbeddedLogo() {
            try {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DradatiaLogo.png")) {
                    if (stream == null) return null;
                    using (Image decoded = Image.FromStream(stream))
                    using (Bitmap source = new Bitmap(decoded)) {
                        int minX = source.Width, minY = source.Height, maxX = -1, maxY = -1;
                        for (int y = 0; y < source.Height; y++) {
                            for (int x = 0; x < source.Width; x++) {
                                if (source.GetPixel(x, y).A <= 10) continue;
                                if (x < minX) minX = x; if (x > maxX) maxX = x;
                                if (y < minY) minY = y; if (y > maxY) maxY = y;
                            }
                        }
                        // maxX stays -1 when no pixel passed the alpha test, so a fully
                        // transparent image is returned uncropped.
                        if (maxX < minX || maxY < minY) return new Bitmap(source);
                        return source.Clone(new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1), source.PixelFormat);
                    }
                }
            } catch { return null; }
        }
        /// <summary>
        /// Clips the control to a rounded rectangle made of four quarter arcs with diameter twice
        /// the radius. For the 148×32 run button and radius 9, the right arcs start at x 129 and
        /// the lower arcs at y 13, which is the size minus 18 minus 1. Controls narrower or lower
        /// than 2 pixels are left alone.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, int radius) {
            if (control.Width < 2 || control.Height < 2) return;
            int diameter = radius * 2;
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(control.Width - diameter - 1, 0, diameter, diameter, 270, 90);
                path.AddArc(control.Width - diameter - 1, control.Height - diameter - 1, diameter, diameter, 0, 90);
                path.AddArc(0, control.Height - diameter - 1, diameter, diameter, 90, 90);
                path.CloseFigure();
                // The previous region is disposed only after the new one is assigned, so the
                // control never holds a disposed region.
                Region oldRegion = control.Region;
                control.Region = new Region(path);
                if (oldRegion != null) oldRegion.Dispose();
            }
        }
        private static Bitmap CreateFolderPlusImage() {
            Bitmap image = new Bitmap(26, 20);
            using (Graphics g = Graphics.FromImage(image))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 184, 55)))
            using (Pen border = new Pen(Color.FromArgb(155, 103, 15), 1.4F))
            using (Pen plus = new Pen(Color.FromArgb(27, 112, 65), 2.2F)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Point[] tab = { new Point(2, 5), new Point(2, 2), new Point(10, 2), new Point(13, 5) };
                g.FillPolygon(fill, tab); g.DrawLines(border, tab);
                Rectangle body = new Rectangle(2, 5, 21, 13);
                g.FillRectangle(fill, body); g.DrawRectangle(border, body);
                g.DrawLine(plus, 18, 8, 18, 16); g.DrawLine(plus, 14, 12, 22, 12);
            }
            return image;
        }
        /// <summary>
        /// Opens a modal help window with three instruction tabs backed by pictures and one
        /// text-only tab on described and court-accepted formats.
        /// </summary>
        private void ShowHelpWindow() {
            Form help = new Form {
                Text = "Помощ за подготовка на електронни доказателства",
                Width = 1050, Height = 760, MinimumSize = new Size(760, 560),
                StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 9F), ShowIcon = false
            };
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(CreateHelpPage("1. Bookmarks",
                "1. Отворете PDF файла в Adobe Acrobat.\r\n2. Отворете панела Bookmarks от иконата с лента вляво.\r\n3. Отидете на началната страница на съответното доказателство.\r\n4. Изберете Add Bookmark и въведете кратко, разбираемо наименование.\r\n5. Повторете за всяко доказателство и запишете PDF файла.",
                "Dradatia.Help.Bookmarks"));
            tabs.TabPages.Add(CreateHelpPage("2. Изглед в ЕПЕП",
                "След зареждане на PDF файла в ЕПЕП bookmarks се виждат в левия панел на PDF визуализатора. При избор на отметка потребителят преминава към съответната страница. Ако панелът не се вижда, отворете го от иконата за отметки/съдържание вляво.",
                "Dradatia.Help.Epep"));
            tabs.TabPages.Add(CreateHelpPage("3. Attachments и времеви печат",
                "В панела Attachments се виждат файловете, вградени в PDF документа. За документ с времеви печат може да се приложи удостоверението за време като отделен PDF attachment с ясно име, например „Удостоверение за време.pdf“. Проверете, че attachment се отваря, и запишете основния PDF. Вграденият attachment не замества изискванията на съда или ЕПЕП за подаване на отделни файлове.",
                "Dradatia.Help.Attachments"));
            tabs.TabPages.Add(CreateTextHelpPage("4. Формати",
                "ФОРМАТИ, КОИТО ПРИЛОЖЕНИЕТО ОПИСВА\r\n\r\nPDF, DOCX, TXT, RTF, CSV, JSON, XML, JPG/JPEG, PNG, TIF/TIFF, BMP и GIF.\r\n\r\nРаботният документ, в който се добавя описанието, е във формат DOCX.\r\n\r\nФОРМАТИ ПО ЧЛ. 31 ОТ НАРЕДБА № 6/2017\r\n\r\nJPEG, TIFF, PNG, GIF, MP3, WMA, AVI, MP4, MPEG и WMV. При КЕП се отчитат и изискванията за вграден или прикачен подпис посредством PKCS#7/ATS. Компресията не трябва да води до загуба или промяна на изходната информация, а електронните документи не следва да се изпращат криптирани.\r\n\r\nВажно: обработването от add_doc.exe не гарантира приемане от конкретен съд. Проверете актуалните технически изисквания на ЕПЕП, допустимия размер и изискванията за електронен подпис."));
            help.Controls.Add(tabs);
            // A form shown with ShowDialog is only hidden when it closes, so it is disposed here.
            using (help) help.ShowDialog(this);
        }
        /// <summary>
        /// The picture is added before the label, so the top-docked label is laid out first and the
        /// picture fills the space left below it. A missing image resource leaves the picture box
        /// empty.
        /// </summary>
        private static TabPage CreateHelpPage(string title, string instructions, string resourceName) {
            TabPage page = new TabPage(title) { Padding = new Padding(8) };
            Label text = new Label {
                Text = instructions, Dock = DockStyle.Top, AutoSize = true,
                MaximumSize = new Size(980, 0), Padding = new Padding(4,4,4,10)
            };
            PictureBox image = new PictureBox {
                Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                Image = LoadHelpImage(resourceName)
            };
            page.Controls.Add(image); page.Controls.Add(text);
            return page;
        }
        private static TabPage CreateTextHelpPage(string title, string instructions) {
            TabPage page = new TabPage(title) { Padding = new Padding(20) };
            Label text = new Label {
                Text = instructions, Dock = DockStyle.Top, AutoSize = true,
                MaximumSize = new Size(920, 0), Font = new Font("Segoe UI", 10F),
                Padding = new Padding(8)
            };
            page.Controls.Add(text);
            return page;
        }
        /// <summary>
        /// Copies the decoded image into a new Bitmap because an image from Image.FromStream needs
        /// its stream kept open, and this stream is disposed on return. Returns null when no
        /// resource has that name.
        /// </summary>
        private static Image LoadHelpImage(string resourceName) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
                if (stream == null) return null;
                using (Image source = Image.FromStream(stream)) return new Bitmap(source);
            }
        }
        /// <summary>
        /// Places a bold label in column 0 of the given row, stripping leading arrow marks and
        /// spaces from the text.
        /// </summary>
        private static void AddLabel(TableLayoutPanel panel, string text, int row) {
            Label label = new Label();
            label.Text = text.TrimStart('➤', ' ');
            label.AutoSize = true; label.Anchor = AnchorStyles.Left; label.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            panel.Controls.Add(label, 0, row);
        }
        /// <summary>
        /// The dialog starts at the typed folder only when that path exists; cancelling leaves the
        /// box unchanged.
        /// </summary>
        private void ChooseFolder() {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Изберете работната папка с доказателствата";
                dialog.SelectedPath = Directory.Exists(folderBox.Text.Trim()) ? folderBox.Text.Trim() : "";
                if (dialog.ShowDialog(this) == DialogResult.OK) folderBox.Text = dialog.SelectedPath;
            }
        }
        /// <summary>
        /// The dialog accepts only one existing .docx file and opens in the working folder when
        /// that folder exists.
        /// </summary>
        private void ChooseDocument() {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Изберете подготвяния DOCX файл";
                dialog.Filter = "Word документ (*.docx)|*.docx";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                dialog.InitialDirectory = Directory.Exists(folderBox.Text.Trim()) ? folderBox.Text.Trim() : "";
                if (dialog.ShowDialog(this) == DialogResult.OK) documentBox.Text = dialog.FileName;
            }
        }
        /// <summary>
        /// A license holds only when the saved code is well formed and its plan tag matches
        /// licensedPlan. V10 is counted in runs: after 12 runs, 12 &lt; 55 holds. Every other plan
        /// is time-limited: licensedUntil must not lie in the past and must not pass LicenseExpiry.
        /// With no code it fails at the first check.
        /// </summary>
        private bool IsLicensed() {
            if (!ValidateCodeFormat(licenseCode) || !string.Equals(licensedPlan, GetPlanFromCode(licenseCode), StringComparison.OrdinalIgnoreCase)) return false;
            if (licensedPlan == "V10") return successfulUses < V10PaidLimit + FreeLimit;
            DateTime until = licensedUntil.ToUniversalTime();
            return until >= DateTime.UtcNow && until < LicenseExpiry.ToUniversalTime().AddSeconds(1);
        }
        /// <summary>
        /// Leading and trailing spaces are trimmed and null becomes an empty string, which never
        /// matches.
        /// </summary>
        private static bool ValidateCodeFormat(string code) { return LicensePattern.IsMatch((code ?? "").Trim()); }
        /// <summary>
        /// Returns the plan tag upper-cased, so "add-v20-..." gives "V20"; an invalid or null code
        /// gives an empty string.
        /// </summary>
        private static string GetPlanFromCode(string code) {
            Match match = LicensePattern.Match((code ?? "").Trim());
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
        }
        /// <summary>
        /// Hashes machine name, OS version string and processor count with SHA-256 and keeps the
        /// first 32 hex digits, which is 16 of the 32 digest bytes. The value changes whenever any
        /// of the three inputs changes.
        /// </summary>
        private static string DeviceId() {
            string raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString + "|" + Environment.ProcessorCount.ToString();
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").Substring(0, 32);
        }
        /// <summary>
        /// Posts code, plan, device id, use count and version as JSON and returns the response's
        /// allowed flag. The message field is read before the allowed check so refusal texts still
        /// reach the caller. Only an allowed reply updates plan, expiry and server time and calls
        /// SaveState. Network, parse and save errors are caught and reported through message, with
        /// false returned.
        /// </summary>
        private bool ContactLicenseServer(string url, string code, out string message) {
            message = "";
            try {
                // This setting applies to the whole process, not only to this request.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string request = serializer.Serialize(new Dictionary<string, object> {
                    { "code", (code ?? "").Trim().ToUpperInvariant() }, { "plan", GetPlanFromCode(code) },
                    { "deviceId", DeviceId() }, { "used", successfulUses }, { "appVersion", InitialVersion }
                });
                string responseText;
                using (WebClient client = new WebClient()) {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    responseText = client.UploadString(url, "POST", request);
                }
                Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(responseText);
                // A missing allowed key counts as refused.
                bool allowed = response.TryGetValue("allowed", out object raw) && Convert.ToBoolean(raw);
                if (response.TryGetValue("message", out raw)) message = Convert.ToString(raw);
                if (!allowed) return false;
                if (response.TryGetValue("plan", out raw)) licensedPlan = Convert.ToString(raw).ToUpperInvariant();
                DateTime value;
                // A date that fails to parse leaves the previous value in place.
                if (response.TryGetValue("expiresUtc", out raw) && DateTime.TryParse(Convert.ToString(raw), null, DateTimeStyles.AdjustToUniversal, out value)) licensedUntil = value.ToUniversalTime();
                if (response.TryGetValue("serverUtc", out raw) && DateTime.TryParse(Convert.ToString(raw), null, DateTimeStyles.AdjustToUniversal, out value)) lastServerUtc = value.ToUniversalTime();
                SaveState();
                return true;
            } catch (Exception ex) { message = "Не може да се извърши онлайн проверка: " + ex.Message; return false; }
        }
        /// <summary>
        /// Reopens the same dialog after each rejected attempt, keeping the typed text selected,
        /// until a code is accepted (true) or the user closes it (false).
        /// </summary>
        private bool ShowActivationDialog() {
            using (Form dialog = new Form()) {
                dialog.Text = "Активиране на add_doc trial"; dialog.Width = 520; dialog.Height = 245;
                dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                Label message = new Label { Left = 18, Top = 18, Width = 470, Height = 55, Text = "Петте безплатни успешни добавяния са използвани.\nВъведете активиращ код за план v10, v20 или v01:" };
                TextBox box = new TextBox { Left = 18, Top = 72, Width = 465 };
                LinkLabel link = new LinkLabel { Left = 18, Top = 112, Width = 235, Text = "Заяви код на licensing.example" };
                link.LinkClicked += delegate { Process.Start(new ProcessStartInfo(RequestUrl) { UseShellExecute = true }); };
                Button ok = new Button { Left = 278, Top = 112, Width = 100, Text = "Активирай", DialogResult = DialogResult.OK };
                Button cancel = new Button { Left = 383, Top = 112, Width = 100, Text = "Затвори", DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { message, box, link, ok, cancel });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // The format is checked locally first, so malformed codes never reach the server.
                while (dialog.ShowDialog(this) == DialogResult.OK) {
                    string code = box.Text.Trim().ToUpperInvariant();
                    if (!ValidateCodeFormat(code)) {
                        MessageBox.Show(dialog, "Кодът не е във валиден формат за v10, v20 или v01.", "Невалиден код", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        box.SelectAll(); continue;
                    }
                    string serverMessage;
                    if (!ContactLicenseServer(ActivationUrl, code, out serverMessage)) {
                        MessageBox.Show(dialog, string.IsNullOrWhiteSpace(serverMessage) ? "Кодът не беше потвърден от сайта." : serverMessage, "Активацията е отказана", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        box.SelectAll(); continue;
                    }
                    // ContactLicenseServer has already saved state, but before licenseCode was
                    // assigned, so SaveState runs again to store the new code.
                    licenseCode = code; SaveState(); RefreshLicenseLabel();
                    MessageBox.Show(dialog, licensedPlan == "V10" ? "Активирани са 50 платени добавяния." : "План " + licensedPlan.ToLowerInvariant() + " е активиран до 31.12.2026 г.", "Успешна активация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Once the free runs are used up without a license, the activation dialog must succeed
        /// before anything else happens. Below the free limit an unlicensed run goes ahead with no
        /// server contact. Inputs are validated before any file is touched, and only a completed
        /// run raises the counter.
        /// </summary>
        private void RunDescription() {
            if (!IsLicensed()) {
                if (successfulUses >= FreeLimit && !ShowActivationDialog()) return;
            }
            string serverMessage;
            // IsLicensed is asked again because the dialog may have just activated a code.
            if (IsLicensed()) {
                // Example: with a last server time of 12:00, a local time of 11:54 is refused and
                // 11:56 passes.
                if (lastServerUtc != DateTime.MinValue && DateTime.UtcNow < lastServerUtc.AddMinutes(-5)) { ShowError("Системното време е върнато назад. Коригирайте датата и часа и опитайте отново."); return; }
                if (!ContactLicenseServer(CheckUrl, licenseCode, out serverMessage)) { ShowError(string.IsNullOrWhiteSpace(serverMessage) ? "Лицензът не беше потвърден от сайта." : serverMessage); return; }
            }
            string folder = folderBox.Text.Trim();
            if (!Directory.Exists(folder)) { ShowError("Изберете съществуваща папка с доказателства."); return; }
            string selectedDocument = documentBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(selectedDocument) &&
                (!File.Exists(selectedDocument) || !Path.GetExtension(selectedDocument).Equals(".docx", StringComparison.OrdinalIgnoreCase))) {
                ShowError("Изберете съществуващ работен документ във формат DOCX или оставете полето празно.");
                return;
            }
            try {
                // DoEvents lets the status text paint before the blocking work below.
                statusLabel.Text = "Обработване…"; Application.DoEvents();
                int added;
                string path = ApplyDescription(folder, selectedDocument,
                    Convert.ToString(modelBox.SelectedItem), article83Box.Checked, out added);
                SavePortableSelection(folder, path);
                // The counter rises only after ApplyDescription returned, so an exception from it
                // lands in the catch with the count untouched.
                successfulUses++; SaveState();
                // The use report ignores its result and message; a failure here does not undo the
                // run.
                if (!string.IsNullOrWhiteSpace(licenseCode)) { string unused; ContactLicenseServer(RecordUrl, licenseCode, out unused); }
                RefreshLicenseLabel();
                statusLabel.Text = "Готово: описани са " + added + " файла. Резултат: " + path;
                MessageBox.Show(this, "Описанието е добавено успешно в края на работния документ.\n\n" + path, "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After the last free run the activation dialog opens at once instead of on the
                // next click.
                if (!IsLicensed() && successfulUses >= FreeLimit) ShowActivationDialog();
            } catch (Exception ex) { statusLabel.Text = "Операцията не е завършена. Не е приспаднат безплатен опит."; ShowError(ex.Message); }
        }
        /// <summary>
        /// Validates the inputs again because RunPortableApply calls it without the form's checks.
        /// Without a chosen document it writes to a fixed file name inside the folder. Only
        /// top-level files with supported extensions are listed, the target excluded, sorted by
        /// name case-insensitively in the current culture. It refuses to write while the target or
        /// any listed file is held open, then appends a heading, one numbered line per file and
        /// optionally the article 83 block.
        /// </summary>
        private static string ApplyDescription(string folder, string selectedDocument, string model,
            bool includeArticle83, out int fileCount) {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Изберете съществуваща работна папка с доказателства.");
            if (!string.IsNullOrWhiteSpace(selectedDocument) && (!File.Exists(selectedDocument) ||
                !Path.GetExtension(selectedDocument).Equals(".docx", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Изберете съществуващ подготвян файл във формат DOCX или оставете полето празно.");
            string document = string.IsNullOrWhiteSpace(selectedDocument) ? Path.Combine(folder, "РАБОТНИ ДОКАЗАТЕЛСТВА.docx") : Path.GetFullPath(selectedDocument);
            List<string> files = Directory.GetFiles(folder)
                .Where(file => Supported.Contains(Path.GetExtension(file)) && !SamePath(file, document))
                .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase).ToList();
            // An empty folder throws, so a run that adds nothing never counts as successful.
            if (files.Count == 0) throw new InvalidOperationException("В избраната папка няма поддържани файлове за описване.");
            var locked = new List<string>();
            // The target is checked only when it exists; a missing one is created further down.
            if (File.Exists(document) && IsFileLocked(document)) locked.Add(document);
            foreach (string file in files) if (IsFileLocked(file)) locked.Add(file);
            if (locked.Count > 0)
                throw new IOException("Затворете следните отворени файлове и опитайте отново:\n\n" + string.Join("\n", locked.Distinct(StringComparer.OrdinalIgnoreCase).Select(Path.GetFileName)));
            List<string> lines = new List<string> { "ПРИЛОЖЕНИ ДОКАЗАТЕЛСТВА:" };
            // Numbering starts at 1: the third sorted file becomes "3. " followed by its
            // description.
            for (int i = 0; i < files.Count; i++) lines.Add((i + 1) + ". " + DescribeFile(files[i]));
            if (includeArticle83) {
                lines.Add("");
                // An empty model selection falls back to a generic phrase in this heading.
                lines.Add("МОДУЛ 1.2 · ДОПЪЛНЕНИЕ ПО ЧЛ. 83, АЛ. 2 ГПК — " + (string.IsNullOrWhiteSpace(model) ? "приложим модел" : model) + ":");
                lines.Add("По подадената молба за освобождаване от държавна такса по чл. 83, ал. 2 ГПК липсва постановено и влязло в сила определение. До такова произнасяне въпросът за дължимостта на държавната такса не е разрешен и невнасянето й не може да обосновава връщане, оставяне без разглеждане или друга неблагоприятна процесуална последица.");
                lines.Add("Съгласно Решение № 548 от 18.09.2024 г. на ВКС по гр. д. № 2839/2023 г., IV г. о., влязлото в сила определение по чл. 83, ал. 2 ГПК има преюдициално значение за дължимостта на таксата; връщане преди такова произнасяне е незаконосъобразно и препятства правото на защита.");
                lines.Add("ИСКАНЕ: съдът да се произнесе изрично по молбата по чл. 83, ал. 2 ГПК и до влизане в сила на определението да не прилага неблагоприятни последици поради невнесена държавна такса, включително да не връща и да не оставя без разглеждане подадения електронен документ.");
            }
            // The empty package is created only after all checks and descriptions succeeded, so a
            // failed run leaves no new file behind.
            if (!File.Exists(document)) CreateEmptyDocx(document);
            AppendToDocx(document, lines);
            fileCount = files.Count;
            return document;
        }
        /// <summary>
        /// Runs the description step without the window and returns a process exit code: 0 when
        /// files were added, 1 on any error, whose text is also written to a log file beside the
        /// executable, replacing any earlier log. Since ApplyDescription throws on an empty folder,
        /// every normal return has a positive count.
        /// </summary>
        internal static int RunPortableApply(string folder, string document, string model, bool includeArticle83) {
            try { int added; ApplyDescription(folder, document, model, includeArticle83, out added); return added > 0 ? 0 : 1; }
            catch (Exception ex) { try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appl_doc-error.log"), ex.ToString(), Encoding.UTF8); } catch { } return 1; }
        }
        /// <summary>
        /// Builds one line of name, " , Р-р: " and size; PDFs add pages, bookmark titles and
        /// attachment names, images add their pixel size. Example: "scan.png , Р-р: 1.50 KB;
        /// изображение: 800×600 px". AppendToDocx splits lines on the " , Р-р:" marker and the
        /// Bookmarks/Attachments labels, so these texts must stay in step. An unreadable image
        /// throws out of here.
        /// </summary>
        private static string DescribeFile(string path) {
            FileInfo info = new FileInfo(path);
            string description = Path.GetFileName(path) + " , Р-р: " + FormatSize(info.Length);
            if (info.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) {
                PdfDetails details = ReadPdfDetails(path);
                description += ", стр. " + details.Pages;
                description += ", Bookmarks: " + FormatNamedItems(details.Bookmarks);
                description += ", Attachments: " + FormatNamedItems(details.Attachments);
            }
            else if (new[] { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif" }.Contains(info.Extension.ToLowerInvariant())) {
                using (Image image = Image.FromFile(path)) description += "; изображение: " + image.Width + "×" + image.Height + " px";
            }
            return description;
        }
        /// <summary>
        /// Reads the page count, all outline titles and embedded file names with PdfPig; if opening
        /// or reading throws, it falls back to a raw byte scan that recovers only a page count.
        /// </summary>
        private static PdfDetails ReadPdfDetails(string path) {
            PdfDetails result = new PdfDetails();
            try {
                using (PdfDocument document = PdfDocument.Open(path)) {
                    result.Pages = document.NumberOfPages.ToString();
                    Bookmarks bookmarks;
                    // GetNodes returns nested nodes as well, so titles from every outline level
                    // are listed in one flat list.
                    if (document.TryGetBookmarks(out bookmarks, allowContainerNode: false))
                        foreach (BookmarkNode node in bookmarks.GetNodes()) if (!string.IsNullOrWhiteSpace(node.Title)) result.Bookmarks.Add(node.Title.Trim());
                    IReadOnlyList<EmbeddedFile> embedded;
                    // Embedded files with blank names are skipped, as are blank bookmark titles
                    // above.
                    if (document.Advanced.TryGetEmbeddedFiles(out embedded))
                        foreach (EmbeddedFile item in embedded) if (!string.IsNullOrWhiteSpace(item.Name)) result.Attachments.Add(item.Name.Trim());
                }
                return result;
            } catch { return ReadPdfDetailsFallback(path); }
        }
        private static string EnsurePortableQpdf() {
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qpdf.exe");
            if (File.Exists(local)) return local;
            try {
                string tools = Path.Combine(Path.GetTempPath(), "AC-EPEP", "appl_doc-qpdf-11");
                Directory.CreateDirectory(tools);
                string[] names = { "qpdf.exe", "qpdf30.dll", "concrt140.dll", "msvcp140.dll", "msvcp140_1.dll", "msvcp140_2.dll", "msvcp140_atomic_wait.dll", "msvcp140_codecvt_ids.dll", "vcruntime140.dll", "vcruntime140_1.dll" };
                Assembly assembly = Assembly.GetExecutingAssembly();
                foreach (string name in names) {
                    string resource = "AC_EPEP.Tools." + name;
                    using (Stream stream = assembly.GetManifestResourceStream(resource)) {
                        if (stream == null) continue;
                        string target = Path.Combine(tools, name);
                        if (File.Exists(target) && new FileInfo(target).Length == stream.Length) continue;
                        string temporary = target + ".tmp";
                        using (FileStream output = File.Create(temporary)) stream.CopyTo(output);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(temporary, target);
                    }
                }
                return Path.Combine(tools, "qpdf.exe");
            } catch { return local; }
        }
        private static void CollectOutlineTitles(object node, IList<string> titles) {
            System.Collections.IEnumerable list = node as System.Collections.IEnumerable;
            if (list == null || node is string || node is Dictionary<string, object>) return;
            foreach (object item in list) {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry == null) continue;
                object value;
                if (entry.TryGetValue("title", out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value))) titles.Add(Convert.ToString(value));
                if (entry.TryGetValue("kids", out value)) CollectOutlineTitles(value, titles);
            }
        }
        /// <summary>
        /// Decodes the bytes as ASCII and counts "/Type /Page" markers, the lookahead excluding
        /// "/Type /Pages" tree nodes. Page objects inside compressed object streams cannot be seen
        /// this way, so the count can be zero, and then Pages keeps its default text.
        /// </summary>
        private static PdfDetails ReadPdfDetailsFallback(string path) {
            PdfDetails result = new PdfDetails();
            try {
                string binary = Encoding.ASCII.GetString(File.ReadAllBytes(path));
                int pageCount = Regex.Matches(binary, @"/Type\s*/Page(?!s)\b").Count;
                if (pageCount > 0) result.Pages = pageCount.ToString();
            } catch { }
            return result;
        }
        /// <summary>
        /// ["A","B"] gives "(2): A; B" and an empty list "(0)"; FindMetadataLabelEnd relies on this
        /// "(n)" or "(n):" shape.
        /// </summary>
        private static string FormatNamedItems(IList<string> items) { return items.Count == 0 ? "(0)" : "(" + items.Count + "): " + string.Join("; ", items); }
        /// <summary>
        /// Writes the parts a minimal Word package needs: content types, the root relationship to
        /// word/document.xml, and a body holding only an empty sectPr, before which AppendToDocx
        /// inserts paragraphs. Create mode opens the file as new, so ApplyDescription calls it only
        /// when the file does not exist.
        /// </summary>
        private static void CreateEmptyDocx(string path) {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
                WriteZipText(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                WriteZipText(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                WriteZipText(zip, "word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:sectPr/></w:body></w:document>");
            }
        }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark, matching the encoding declared in each XML
        /// header.
        /// </summary>
        private static void WriteZipText(ZipArchive archive, string name, string content) {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false))) writer.Write(content);
        }
        /// <summary>
        /// Loads word/document.xml, appends one paragraph per line and writes the part back. The
        /// first line is one bold run of 12 points, size 24 in half-points; the others are 10
        /// points and split into runs: text before " , Р-р:" bold, the size details plain, the
        /// Bookmarks and Attachments labels with counts italic, and the listed names plain. Lines
        /// without the marker, such as the article 83 paragraphs, become one bold run.
        /// </summary>
        private static void AppendToDocx(string path, IList<string> lines) {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update)) {
                ZipArchiveEntry entry = zip.GetEntry("word/document.xml");
                if (entry == null) throw new InvalidDataException("DOCX файлът няма валидна структура.");
                XDocument document;
                using (Stream stream = entry.Open()) document = XDocument.Load(stream);
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                XElement body = document.Root.Element(w + "body");
                if (body == null) throw new InvalidDataException("DOCX документът няма основно съдържание.");
                XElement sectPr = body.Element(w + "sectPr");
                for (int index = 0; index < lines.Count; index++) {
                    string line = lines[index];
                    string size = index == 0 ? "24" : "20";
                    XElement paragraph;
                    if (index > 0) {
                        List<XElement> runs = new List<XElement>();
                        // Example: "1. a.pdf , Р-р: 2.00 KB, стр. 3, Bookmarks: (1): Intro,
                        // Attachments: (0)" gives bold "1. a.pdf", plain " , Р-р: 2.00 KB, стр. 3,
                        // ", italic "Bookmarks: (1):", plain " Intro, " and italic "Attachments:
                        // (0)".
                        int nameEnd = line.IndexOf(" , Р-р:", StringComparison.Ordinal);
                        if (nameEnd < 0) nameEnd = line.Length;
                        runs.Add(CreateWordRun(w, line.Substring(0, nameEnd), true, false, size));
                        int bookmarks = line.IndexOf("Bookmarks:", nameEnd, StringComparison.Ordinal);
                        int attachments = line.IndexOf("Attachments:", nameEnd, StringComparison.Ordinal);
                        // Both label searches start after the name, so a file name that contains
                        // "Bookmarks:" is not split.
                        int metadataStart = bookmarks >= 0 ? bookmarks : (attachments >= 0 ? attachments : line.Length);
                        if (metadataStart > nameEnd) runs.Add(CreateWordRun(w, line.Substring(nameEnd, metadataStart - nameEnd), false, false, size));
                        if (bookmarks >= 0) {
                            int labelEnd = FindMetadataLabelEnd(line, bookmarks);
                            runs.Add(CreateWordRun(w, line.Substring(bookmarks, labelEnd - bookmarks), false, true, size));
                            int nextMetadata = attachments >= 0 ? attachments : line.Length;
                            if (nextMetadata > labelEnd) runs.Add(CreateWordRun(w, line.Substring(labelEnd, nextMetadata - labelEnd), false, false, size));
                        }
                        if (attachments >= 0) {
                            int labelEnd = FindMetadataLabelEnd(line, attachments);
                            runs.Add(CreateWordRun(w, line.Substring(attachments, labelEnd - attachments), false, true, size));
                            if (line.Length > labelEnd) runs.Add(CreateWordRun(w, line.Substring(labelEnd), false, false, size));
                        }
                        paragraph = new XElement(w + "p", runs);
                    } else {
                        paragraph = new XElement(w + "p", CreateWordRun(w, line, index == 0, false, size));
                    }
                    // New paragraphs go before sectPr because WordprocessingML expects section
                    // properties as the body's last child; each lands after those added earlier,
                    // so line order is kept.
                    if (sectPr != null) sectPr.AddBeforeSelf(paragraph); else body.Add(paragraph);
                }
                // The XML was fully read into memory, so the old entry is deleted and a new one
                // written; the archive in Update mode is rewritten when disposed.
                entry.Delete();
                using (Stream stream = zip.CreateEntry("word/document.xml", CompressionLevel.Optimal).Open()) document.Save(stream, SaveOptions.DisableFormatting);
            }
        }
        /// <summary>
        /// LINQ to XML drops null children, so only the requested bold or italic elements appear.
        /// sz and szCs carry the same half-point size for regular and complex scripts, and
        /// xml:space preserve keeps leading and trailing spaces such as those around " , Р-р:".
        /// </summary>
        private static XElement CreateWordRun(XNamespace w, string text, bool bold, bool italic, string size) {
            return new XElement(w + "r",
                new XElement(w + "rPr",
                    bold ? new XElement(w + "b") : null,
                    italic ? new XElement(w + "i") : null,
                    new XElement(w + "sz", new XAttribute(w + "val", size)),
                    new XElement(w + "szCs", new XAttribute(w + "val", size))),
                new XElement(w + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        }
        /// <summary>
        /// Returns the index just past "):" when titles follow. Otherwise it returns the index past
        /// ")", as in "(0)". If neither is found it returns the line length. The first ")" after
        /// the label always closes its count, so a ")" in a later title or label is never taken.
        /// </summary>
        private static int FindMetadataLabelEnd(string text, int start) {
            int bracket = text.IndexOf(')', start);
            if (bracket < 0) return text.Length;
            return bracket + 1 < text.Length && text[bracket + 1] == ':' ? bracket + 2 : bracket + 1;
        }
        /// <summary>
        /// Keys match case-insensitively and a later line overwrites an earlier one; a missing or
        /// unreadable file leaves the boxes unchanged. Values are not checked here, since
        /// RunDescription validates them at run time.
        /// </summary>
        private void LoadPortableSelection() {
            try {
                if (!File.Exists(portableStatePath)) return;
                foreach (string line in File.ReadAllLines(portableStatePath, Encoding.UTF8)) {
                    if (line.StartsWith("folder=", StringComparison.OrdinalIgnoreCase)) folderBox.Text = line.Substring(7);
                    if (line.StartsWith("document=", StringComparison.OrdinalIgnoreCase)) documentBox.Text = line.Substring(9);
                }
            } catch { }
        }
        /// <summary>
        /// Stores the document path ApplyDescription actually wrote, which is the default file in
        /// the folder when the box was empty. Write errors are ignored.
        /// </summary>
        private void SavePortableSelection(string folder, string document) {
            try { File.WriteAllLines(portableStatePath,new[]{"folder="+folder,"document="+document},new UTF8Encoding(false)); } catch {}
        }
        /// <summary>
        /// Reads key=value lines by case-sensitive prefix, taking the first match for each key. A
        /// failed number or date parse leaves that field at 0 or DateTime.MinValue, and any
        /// exception resets every field, returning the use counter to zero.
        /// </summary>
        private void LoadState() {
            try {
                if (!File.Exists(statePath)) return;
                string[] lines = File.ReadAllLines(statePath, Encoding.UTF8);
                string usesLine = lines.FirstOrDefault(x => x.StartsWith("uses="));
                if (usesLine != null) int.TryParse(usesLine.Substring(5), out successfulUses);
                string codeLine = lines.FirstOrDefault(x => x.StartsWith("code="));
                licenseCode = codeLine == null ? "" : codeLine.Substring(5);
                string planLine = lines.FirstOrDefault(x => x.StartsWith("plan="));
                licensedPlan = planLine == null ? "" : planLine.Substring(5);
                string untilLine = lines.FirstOrDefault(x => x.StartsWith("until="));
                if (untilLine != null) DateTime.TryParse(untilLine.Substring(6), out licensedUntil);
                string timeLine = lines.FirstOrDefault(x => x.StartsWith("serverUtc="));
                if (timeLine != null) DateTime.TryParse(timeLine.Substring(10), out lastServerUtc);
            } catch { successfulUses = 0; licenseCode = ""; licensedPlan = ""; licensedUntil = DateTime.MinValue; lastServerUtc = DateTime.MinValue; }
        }
        /// <summary>
        /// Writes all five fields to a temporary file, then replaces the state file with it. Unset
        /// dates are saved as empty text, others in round-trip "o" format in UTC. Exceptions are
        /// not caught here and reach the caller.
        /// </summary>
        private void SaveState() {
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            string temporary = statePath + ".tmp";
            File.WriteAllLines(temporary, new[] { "uses=" + successfulUses, "code=" + licenseCode, "plan=" + licensedPlan, "until=" + (licensedUntil == DateTime.MinValue ? "" : licensedUntil.ToUniversalTime().ToString("o")), "serverUtc=" + (lastServerUtc == DateTime.MinValue ? "" : lastServerUtc.ToUniversalTime().ToString("o")) }, Encoding.UTF8);
            if (File.Exists(statePath)) File.Delete(statePath);
            File.Move(temporary, statePath);
        }
        /// <summary>
        /// A licensed V10 plan shows runs left out of 55, so after 12 runs it reads 43 of 55. Other
        /// licensed plans show a fixed end text; otherwise the free runs left are shown, never
        /// below zero, e.g. 2 of 5 after 3 runs.
        /// </summary>
        private void RefreshLicenseLabel() {
            versionLabel.Text = InitialVersion;
            if (IsLicensed() && licensedPlan == "V10")
                licenseLabel.Text = "v10 — остават " + Math.Max(0, V10PaidLimit + FreeLimit - successfulUses) + " от общо " + (V10PaidLimit + FreeLimit) + " добавяния";
            else licenseLabel.Text = IsLicensed() ? licensedPlan.ToLowerInvariant() + " — активиран до 31.12.2026 г." : "Остават " + Math.Max(0, FreeLimit - successfulUses) + " от " + FreeLimit + " безплатни успешни добавяния.";
        }
        /// <summary>
        /// Compares full paths case-insensitively, ignoring trailing backslashes, so relative and
        /// absolute forms of one file match.
        /// </summary>
        private static bool SamePath(string a, string b) { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// A file counts as locked when it cannot be opened for exclusive read-write access; access
        /// denied counts too, so a read-only file is reported as locked. Missing paths are never
        /// locked.
        /// </summary>
        private static bool IsFileLocked(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try { using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }
        /// <summary>
        /// Uses binary units with two decimals in the current culture: 500 gives "500 B", 1536
        /// gives "1.50 KB" and 2097152 gives "2.00 MB".
        /// </summary>
        private static string FormatSize(long value) { if (value >= 1048576) return (value / 1024.0 / 1024.0).ToString("0.00") + " MB"; if (value >= 1024) return (value / 1024.0).ToString("0.00") + " KB"; return value + " B"; }
        private void ShowError(string message) { MessageBox.Show(this, message, "Грешка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        /// <summary>
        /// Exercises the DOCX and code logic in a fresh temporary folder and returns 0 on success
        /// or a code for the failed step: 2 append, 3 valid code rejected, 4 bad code accepted, 6
        /// count or file name, 7 article 83 block, 1 any exception. The folder is deleted
        /// afterwards whether the test passed or failed.
        /// </summary>
        internal static int RunSelfTest() {
            string folder = Path.Combine(Path.GetTempPath(), "add_doc_self_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder); string document = Path.Combine(folder, "test.docx");
            try {
                // The test package holds only word/document.xml, which is the only part
                // AppendToDocx reads.
                using (ZipArchive zip = ZipFile.Open(document, ZipArchiveMode.Create)) {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), new UTF8Encoding(false)))
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Начало</w:t></w:r></w:p><w:sectPr/></w:body></w:document>");
                }
                AppendToDocx(document, new[] { "ОПИС НА ЕЛЕКТРОННИ ДОКАЗАТЕЛСТВА", "1. test.pdf" });
                string xml; using (ZipArchive zip = ZipFile.OpenRead(document)) using (StreamReader reader = new StreamReader(zip.GetEntry("word/document.xml").Open(), Encoding.UTF8)) xml = reader.ReadToEnd();
                if (!xml.Contains("ОПИС НА ЕЛЕКТРОННИ ДОКАЗАТЕЛСТВА")) return 2;
                if (!ValidateCodeFormat("ADD-V10-AB12-CD34-EF56")) return 3;
                if (ValidateCodeFormat("ADD-V00-INVALID")) return 4;
                File.WriteAllText(Path.Combine(folder, "evidence.txt"), "контролно електронно доказателство", new UTF8Encoding(false));
                // test.docx is the target and SamePath excludes it, so evidence.txt is the only
                // listed file and the count must be 1.
                int addedTest; ApplyDescription(folder, document, "Модел 2", true, out addedTest);
                using (ZipArchive zip = ZipFile.OpenRead(document)) using (StreamReader reader = new StreamReader(zip.GetEntry("word/document.xml").Open(), Encoding.UTF8)) xml = reader.ReadToEnd();
                if (addedTest != 1 || !xml.Contains("evidence.txt")) return 6;
                if (!xml.Contains("МОДУЛ 1.2") || !xml.Contains("Решение № 548")) return 7;
                return 0;
            } catch { return 1; } finally { try { Directory.Delete(folder, true); } catch { } }
        }
        /// <summary>
        /// Pages is text so that a placeholder can stand in when the count is unknown; the lists
        /// start empty and FormatNamedItems shows them as "(0)".
        /// </summary>
        private sealed class PdfDetails {
            public string Pages = "неустановени";
            public readonly List<string> Bookmarks = new List<string>();
            public readonly List<string> Attachments = new List<string>();
        }

        private void EnsureActivation(object sender, EventArgs e) {
            if (!IsLicensed()) { if (!ShowActivationDialog()) Close(); }
        }
    }
}

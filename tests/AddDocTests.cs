/*
 * Integration tests that run add_doc.exe under mono, each in a fresh temporary folder filled with
 * text, CSV, PNG, hand-built PDF and ZIP files. After each run they open the resulting DOCX and
 * check its paragraph texts and italic runs. Run builds the quoted command line and returns the
 * exit code. WritePdf writes small PDFs with a working cross-reference table, and Paragraphs, Text
 * and ItalicRuns read text back out of word/document.xml. xUnit creates a new instance for each
 * test, so the constructor and Dispose give every test its own folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Dradatia.AddDoc.Tests {
    // Runs the built add_doc.exe as its users do, on folders that each test fills.
    public sealed class AddDocTests : IDisposable {
        /// <summary>
        /// WordprocessingML namespace, needed to match the p, t, r and i elements by name.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
        /// name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "add_doc_tests_" + Guid.NewGuid().ToString("N"));

        public AddDocTests() { Directory.CreateDirectory(folder); }
        /// <summary>
        /// Recursive delete also removes the DOCX the tool wrote into the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void SelfTestPasses() {
            Assert.Equal(0, Run("--self-test"));
        }

        [Fact]
        public void ApplyDescribesEachSupportedFileInNameOrder() {
            File.WriteAllText(Path.Combine(folder, "a-notes.txt"), "notes");
            File.WriteAllText(Path.Combine(folder, "b-table.csv"), "a,b\n1,2\n");
            // A 3×2 bitmap, which the expected list reports as "3×2 px".
            using (Bitmap image = new Bitmap(3, 2)) image.Save(Path.Combine(folder, "c-photo.png"), ImageFormat.Png);
            // Objects are numbered by position: catalog 1, page tree 2, pages 3 and 4, outline
            // root 5, items 6 and 7. The escaped parentheses in item 7 should come out as "Reply
            // (copy)".
            WritePdf("d-bookmarks.pdf",
                "<< /Type /Catalog /Pages 2 0 R /Outlines 5 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
                "<< /Type /Outlines /First 6 0 R /Last 7 0 R /Count 2 >>",
                "<< /Title (Claim) /Parent 5 0 R /Next 7 0 R /Dest [3 0 R /Fit] >>",
                "<< /Title (Reply \\(copy\\)) /Parent 5 0 R /Prev 6 0 R /Dest [4 0 R /Fit] >>");
            // Both file specifications point at stream 7. The names should be listed in the order
            // of the Names array.
            WritePdf("e-attachments.pdf",
                "<< /Type /Catalog /Pages 2 0 R /Names << /EmbeddedFiles 4 0 R >> >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
                "<< /Names [(note.txt) 5 0 R (stamp.pdf) 6 0 R] >>",
                "<< /Type /Filespec /F (note.txt) /EF << /F 7 0 R >> >>",
                "<< /Type /Filespec /F (stamp.pdf) /EF << /F 7 0 R >> >>",
                "<< /Type /EmbeddedFile /Length 5 >>\nstream\nhello\nendstream");
            // This file has no xref table or trailer, yet the expected line still counts 2 pages,
            // one for each /Type /Page object.
            File.WriteAllText(Path.Combine(folder, "f-damaged.pdf"), "%PDF-1.4\n1 0 obj << /Type /Page >> endobj\n2 0 obj << /Type /Page >> endobj\n");
            // The ZIP is not a supported type, so the expected list stops at entry 6.
            File.WriteAllText(Path.Combine(folder, "g-archive.zip"), "not described");

            // --folder first: its value must not be taken as the document.
            Assert.Equal(0, Run("--folder", folder, "--apply", "--model", "Модел 2", "--article83"));

            // With no --document given, the tool writes this file name inside the folder.
            List<XElement> paragraphs = Paragraphs(Path.Combine(folder, "РАБОТНИ ДОКАЗАТЕЛСТВА.docx"));
            string[] expected = {
                "ПРИЛОЖЕНИ ДОКАЗАТЕЛСТВА:",
                "1. a-notes.txt , Р-р: 5 B",
                "2. b-table.csv , Р-р: 8 B",
                "3. c-photo.png , Р-р: " + Size("c-photo.png") + "; изображение: 3×2 px",
                "4. d-bookmarks.pdf , Р-р: " + Size("d-bookmarks.pdf") + ", стр. 2, Bookmarks: (2): Claim; Reply (copy), Attachments: (0)",
                "5. e-attachments.pdf , Р-р: " + Size("e-attachments.pdf") + ", стр. 1, Bookmarks: (0), Attachments: (2): note.txt; stamp.pdf",
                "6. f-damaged.pdf , Р-р: " + Size("f-damaged.pdf") + ", стр. 2, Bookmarks: (0), Attachments: (0)",
                "",
                "МОДУЛ 1.2 · ДОПЪЛНЕНИЕ ПО ЧЛ. 83, АЛ. 2 ГПК — Модел 2:"
            };
            Assert.Equal(expected, paragraphs.Take(expected.Length).Select(Text).ToArray());
            // The tool writes three more paragraphs after the nine compared here; only their count
            // is checked.
            Assert.Equal(expected.Length + 3, paragraphs.Count);
            // Only the labels with their counts are italic.
            Assert.Equal(new[] { "Bookmarks: (2):", "Attachments: (0)" }, ItalicRuns(paragraphs[4]));
            Assert.Equal(new[] { "Bookmarks: (0)", "Attachments: (2):" }, ItalicRuns(paragraphs[5]));
        }

        [Fact]
        public void ApplyAppendsToTheChosenDocumentWithoutListingIt() {
            File.WriteAllText(Path.Combine(folder, "evidence.txt"), "evidence");
            string document = Path.Combine(folder, "РАБОТНИ ДОКАЗАТЕЛСТВА.docx");
            // The first run creates the document. The next two runs append to it, and each run
            // adds a heading plus one entry, giving 6 paragraphs. The DOCX lying in the folder
            // never shows up as an entry.
            Assert.Equal(0, Run("--apply", "--folder", folder));
            Assert.Equal(0, Run("--apply", "--folder", folder, "--document", document));
            // The positional form: folder, then document.
            Assert.Equal(0, Run(folder, document, "--apply"));

            string[] texts = Paragraphs(document).Select(Text).ToArray();
            Assert.Equal(3, texts.Count(text => text == "ПРИЛОЖЕНИ ДОКАЗАТЕЛСТВА:"));
            Assert.Equal(3, texts.Count(text => text == "1. evidence.txt , Р-р: 8 B"));
            Assert.Equal(6, texts.Length);
        }

        [Fact]
        public void ApplyFailsWithoutSupportedFilesOrWithAWrongDocument() {
            // The log sits next to the test binaries and is deleted first, so the Contains checks
            // only see messages from this test.
            string log = Path.Combine(BaseDirectory, "appl_doc-error.log");
            File.WriteAllText(Path.Combine(folder, "archive.zip"), "not described");
            File.Delete(log);
            // A folder holding only a ZIP gives exit code 1 and creates no document.
            Assert.Equal(1, Run("--apply", "--folder", folder));
            Assert.False(File.Exists(Path.Combine(folder, "РАБОТНИ ДОКАЗАТЕЛСТВА.docx")));
            Assert.Contains("В избраната папка няма поддържани файлове", File.ReadAllText(log));

            File.WriteAllText(Path.Combine(folder, "evidence.txt"), "evidence");
            // Both a non-DOCX target and a missing DOCX are refused with exit code 1.
            Assert.Equal(1, Run("--apply", "--folder", folder, "--document", Path.Combine(folder, "evidence.txt")));
            Assert.Equal(1, Run("--apply", "--folder", folder, "--document", Path.Combine(folder, "missing.docx")));
            Assert.Contains("DOCX", File.ReadAllText(log));
        }

        private static int Run(params string[] args) {
            // Each argument is wrapped in double quotes, so values with spaces such as "Модел 2"
            // stay as single arguments.
            string arguments = string.Join(" ", new[] { Path.Combine(BaseDirectory, "add_doc.exe") }.Concat(args).Select(arg => "\"" + arg + "\""));
            // UseShellExecute must be false to start mono directly. The call blocks until the
            // process exits.
            using (Process process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false })) {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Objects are numbered 1, 2, … by position. Since the text is written as ASCII, the
        /// character offsets equal byte offsets; the first object starts at 9, right after
        /// "%PDF-1.4\n". Each xref entry is a 10-digit offset, entry 0 is the free head, /Size is
        /// count+1, and startxref points at the "xref" keyword.
        /// </summary>
        private void WritePdf(string name, params string[] objects) {
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++) {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(Path.Combine(folder, name), pdf.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// Byte length with the " B" suffix, matching how the tool writes sizes.
        /// </summary>
        private string Size(string name) { return new FileInfo(Path.Combine(folder, name)).Length + " B"; }

        private static List<XElement> Paragraphs(string docx) {
            // Returns every w:p in document order, nested ones included.
            using (ZipArchive zip = ZipFile.OpenRead(docx))
            using (Stream stream = zip.GetEntry("word/document.xml").Open())
                return XDocument.Load(stream).Descendants(W + "p").ToList();
        }

        /// <summary>
        /// A paragraph's text can be split across several w:t elements, so they are joined.
        /// </summary>
        private static string Text(XElement element) { return string.Concat(element.Descendants(W + "t").Select(t => t.Value)); }

        private static string[] ItalicRuns(XElement paragraph) {
            // Only direct child runs are checked, and a run counts as italic if any w:i element
            // appears inside it.
            return paragraph.Elements(W + "r").Where(run => run.Descendants(W + "i").Any()).Select(Text).ToArray();
        }
    }
}

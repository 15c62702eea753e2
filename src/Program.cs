using System;
using System.Linq;
using System.Windows.Forms;

namespace Dradatia.AddDoc {
  static class Program {
    [STAThread]
    static void Main(string[] args) {
      // Self-test applies only when it is the sole argument; any extra argument falls through.
      if (args.Length == 1 && args[0] == "--self-test") {
        Environment.ExitCode = MainForm.RunSelfTest();
        return;
      }

      var folder = ReadArgument(args, "--folder");
      var document = ReadArgument(args, "--document");
      var model = ReadArgument(args, "--model");
      var article83 = args.Any(arg => string.Equals(arg, "--article83", StringComparison.OrdinalIgnoreCase));
      // Positional fallback only when --folder is absent and the first argument is not a flag,
      // e.g. "C:\Target doc.pdf". The document is positional only in the same case, so the value
      // of a leading --folder is never taken as the document.
      if (string.IsNullOrWhiteSpace(folder) && args.Length > 0 && !args[0].StartsWith("--")) {
        folder = args[0];
      }

      if (string.IsNullOrWhiteSpace(document) && args.Length > 1 && !args[0].StartsWith("--") && !args[1].StartsWith("--")) {
        document = args[1];
      }

      // --apply runs headless and skips the window entirely.
      if (args.Any(arg => string.Equals(arg, "--apply", StringComparison.OrdinalIgnoreCase))) {
        Environment.ExitCode = MainForm.RunPortableApply(folder, document, model, article83);
        return;
      }

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm(folder, document, model, article83));
    }

    /// <summary>
    /// Returns the value after the first case-insensitive match; the loop stops one short so a
    /// trailing flag has no value and yields an empty string.
    /// </summary>
    static string ReadArgument(string[] args, string name) {
      for (var index = 0; index < args.Length - 1; index++) {
        if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)) {
          return args[index + 1];
        }
      }

      return "";
    }
  }
}

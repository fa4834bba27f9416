using System;
using System.IO;
using System.Windows.Forms;

namespace CraftSettings
{
    /// <summary>
    /// The other side of SaveDialogProtocol: reads the request, shows the save dialog and writes
    /// the result. Usage: CraftHelper.SaveDialog.exe "request.bin" "result.bin".
    /// </summary>
    public static class SaveDialogProgram
    {
        /// <summary>
        /// Shows a dialog for (directory, name, title) and returns the chosen path with its
        /// filter index, or null when cancelled.
        /// </summary>
        public delegate string ShowDialog(string directory, string name, string title, out int filterIndex);

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            return Run(args, ShowSaveFileDialog);
        }

        public static int Run(string[] args, ShowDialog show)
        {
            if (args.Length != 2) return 2;
            var result = new SaveDialogProtocol.Result();
            try
            {
                SaveDialogProtocol.Request request = SaveDialogProtocol.ReadRequest(args[0]);
                int filterIndex;
                string path = show(request.Directory, request.Name, request.Title, out filterIndex);
                // Kind 0 cancels; Kind 1 carries the chosen path and the filter it was chosen with.
                if (path != null) { result.Kind = 1; result.Text = path; result.FilterIndex = filterIndex; }
            }
            catch (Exception error) { result = new SaveDialogProtocol.Result { Kind = 2, Text = error.Message }; }
            SaveDialogProtocol.WriteResult(args[1], result);
            return 0;
        }

        static string ShowSaveFileDialog(string directory, string name, string title, out int filterIndex)
        {
            // Filter 1 is .craft and 2 is .txt, as SaveDialogProtocol.FinalizePath reads them; the
            // extension the user types is kept, so FinalizePath can refuse any other.
            using (var dialog = new SaveFileDialog
            {
                InitialDirectory = directory, FileName = name, Title = title,
                Filter = "Craft (*.craft)|*.craft|Text (*.txt)|*.txt", FilterIndex = 1, AddExtension = false
            })
            {
                filterIndex = 0;
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                filterIndex = dialog.FilterIndex;
                return dialog.FileName;
            }
        }
    }
}

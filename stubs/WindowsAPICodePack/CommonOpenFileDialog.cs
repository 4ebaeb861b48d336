// Stand-in for the Windows API Code Pack's common file dialog (Microsoft.WindowsAPICodePack.Dialogs),
// which no registry here serves: only the members the recorder calls, handing on to the WinForms
// FolderBrowserDialog (IsFolderPicker) or OpenFileDialog.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
    }

    public class CommonOpenFileDialog
    {
        /// <summary>
        /// True picks a folder, false a file.
        /// </summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// The folder the dialog opens in.
        /// </summary>
        public string InitialDirectory { get; set; }

        /// <summary>
        /// The folder or file picked, after ShowDialog returned Ok.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            DialogResult result;
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = InitialDirectory, ShowNewFolderButton = true })
                {
                    result = dialog.ShowDialog();
                    FileName = dialog.SelectedPath;
                }
            }
            else
            {
                using (var dialog = new OpenFileDialog { InitialDirectory = InitialDirectory })
                {
                    result = dialog.ShowDialog();
                    FileName = dialog.FileName;
                }
            }
            return result == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}

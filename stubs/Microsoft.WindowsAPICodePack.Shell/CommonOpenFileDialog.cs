// Stand-in for the Windows API Code Pack's common dialogs (Microsoft.WindowsAPICodePack.Shell,
// which NuGet doesn't serve here): CommonOpenFileDialog and its filters over WPF's own
// Microsoft.Win32.OpenFileDialog and OpenFolderDialog, with the members the UI parts call.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
}

public class CommonFileDialogFilter
{
    /// <param name="extensionList">Extensions separated by ',' or ';', with or without "*." ("*.xlsx", ".xlsx", "xlsx").</param>
    public CommonFileDialogFilter(string displayName, string extensionList)
    {
        DisplayName = displayName;
        Extensions = extensionList.Split(',', ';')
            .Select(x => x.Trim().TrimStart('*', '.'))
            .Where(x => x.Length > 0)
            .ToList();
    }

    public string DisplayName { get; set; }

    public List<string> Extensions { get; }

    internal string ToWin32Filter()
    {
        var patterns = string.Join(";", Extensions.Select(x => "*." + x));
        return $"{DisplayName} ({patterns})|{patterns}";
    }
}

public class CommonOpenFileDialog
{
    public string Title { get; set; }

    public bool IsFolderPicker { get; set; }

    /// <summary>Kept for callers; WPF's dialogs show file-system items only.</summary>
    public bool AllowNonFileSystemItems { get; set; }

    public bool Multiselect { get; set; }

    public string InitialDirectory { get; set; }

    public List<CommonFileDialogFilter> Filters { get; } = new();

    public string FileName => FileNames.FirstOrDefault();

    public IEnumerable<string> FileNames { get; private set; } = Array.Empty<string>();

    public CommonFileDialogResult ShowDialog()
    {
        CommonItemDialog dialog;
        if (IsFolderPicker)
        {
            dialog = new OpenFolderDialog { Multiselect = Multiselect };
        }
        else
        {
            dialog = new OpenFileDialog
            {
                Multiselect = Multiselect,
                Filter = string.Join("|", Filters.Select(f => f.ToWin32Filter())),
            };
        }

        dialog.Title = Title;
        if (!string.IsNullOrEmpty(InitialDirectory) && System.IO.Directory.Exists(InitialDirectory))
            dialog.InitialDirectory = InitialDirectory;

        if (dialog.ShowDialog() != true)
            return CommonFileDialogResult.Cancel;

        FileNames = dialog is OpenFolderDialog folder ? folder.FolderNames : ((OpenFileDialog)dialog).FileNames;
        return CommonFileDialogResult.Ok;
    }
}

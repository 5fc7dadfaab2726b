/*
 * Opens native file and folder pickers. On Windows it calls StandaloneFileBrowser on a worker
 * thread; on macOS it runs AppleScript through osascript processes. Other platforms get an empty
 * string back. A cancelled dialog also gives an empty string. The public methods turn backslashes
 * into slashes.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using USFB = SFB.StandaloneFileBrowser;
using SFB;


public static class FilePickerQuAn
{
    public static async Task<string> OpenFileDialogAsync(string fileExt = "kfn")
    {
        string path = await OpenSystemFileDialogAsync(false, fileExt);
        // For example, C:\a\b.kfn becomes C:/a/b.kfn, and null passes through unchanged.
        return path?.Replace("\\", "/");
    }

    /// <summary>
    /// fileExt does not change the folder prompt on either platform, because both dialog builders
    /// check chooseFolder before the extension.
    /// </summary>
    public static async Task<string> OpenFolderDialogAsync(string fileExt = "kfn")
    {
        string path = await OpenSystemFileDialogAsync(true, fileExt);
        return path?.Replace("\\", "/");
    }

    public static async Task<string> OpenFileDialogAsync(string[] fileExts)
    {
        string path = string.Empty;

        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            // Для Windows: открываем окно выбора файлов (не папок) с фильтрацией по нескольким расширениям
            path = await Task.Run(() => OpenWindowsFileDialog(false, string.Join(",", fileExts)));
        }
        else
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            // Для macOS: открываем окно выбора файлов (не папок) с фильтрацией по нескольким расширениям
            path = await ExecuteAppleScriptAsync(fileExts);
        }
        // On other platforms path is still empty, so the result is an empty string.
        return path?.Replace("\\", "/");
    }

    private static async Task<string> OpenSystemFileDialogAsync(bool chooseFolder, string fileExt)
    {
        string path = string.Empty;

        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            // Для Windows: открыть диалоговое окно выбора файла или папки
            path = await Task.Run(() => OpenWindowsFileDialog(chooseFolder, fileExt));
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            // Для macOS: открыть диалоговое окно выбора файла или папки
            path = await Task.Run(() => OpenMacFileDialog(chooseFolder, fileExt));
        }

        return path;
    }

    private static string OpenWindowsFileDialog(bool chooseFolder, string fileExt)
    {
        string[] paths;
        if (chooseFolder)
        {
            // Открыть окно выбора папки
            paths = StandaloneFileBrowser.OpenFolderPanel("Choose folder", "", false);
        }
        else if (fileExt.Contains("ttf"))
        {
            // Определяем фильтры для выбора файлов под разные шрифты
            var extensions = new[]
            {
                new ExtensionFilter("Font Files", "ttf", "otf"),
                new ExtensionFilter("All Files", "*") // добавляем опцию "Показать все файлы"
            };
            paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
        }
        else
        {
            // fileExt может быть строкой с расширениями, разделёнными запятыми
            string[] exts = fileExt.Split(new char[] { ',' }, System.StringSplitOptions.None);
            var extensions = new[]
            {
                new ExtensionFilter("Supported Files", exts),
                new ExtensionFilter("All Files", "*") // добавляем опцию "Показать все файлы"
            };
            paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
        }

        // Multiselect is off, so only the first path counts. A cancelled dialog returns an empty
        // array, which gives "".
        return paths.Length == 0 ? "" : paths[0];
    }

    private static string OpenMacFileDialog(bool chooseFolder, string fileExt)
    {
        string path = string.Empty;
        string filterScript;
        // Quotes and backslashes are removed before fileExt is placed inside quoted AppleScript
        // text.
        fileExt = SanitizeAppleScriptValue(fileExt);

        if (fileExt.Contains("ttf"))
        {
            filterScript = chooseFolder ?
                "choose folder with prompt \"Выберите папку\"" :
                "choose file with prompt \"Выберите файл шрифта\" of type {\"public.font\", \"ttf\", \"otf\"}";
        }
        else
        {
            // For fileExt "kfn", the script limits the choice to type {"kfn"}.
            filterScript = chooseFolder ?
                "choose folder with prompt \"Выберите папку\"" :
                $"choose file with prompt \"Выберите файл .{fileExt}\" of type {{\"{fileExt}\"}}";
        }

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = $"-e 'set theItem to {filterScript}' -e 'POSIX path of theItem'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        try
        {
            using (Process process = Process.Start(startInfo))
            {
                using (System.IO.StreamReader reader = process.StandardOutput)
                {
                    // ReadToEnd waits until the process closes its output. Trim removes the
                    // trailing newline, and when nothing is printed the result is empty.
                    path = reader.ReadToEnd().Trim();
                }
            }
        }
        catch (System.Exception e)
        {
            // Start or read failures are logged, and path stays empty.
            UnityEngine.Debug.LogError("Ошибка при открытии диалогового окна: " + e.Message);
        }

        return path;
    }

    public static async Task<string> ExecuteAppleScriptAsync(string[] fileExts)
    {
        // For example, {"mp3","kfn"} becomes {"mp3", "kfn"}.
        string extList = "{" + string.Join(", ", fileExts.Select(ext => $"\"{SanitizeAppleScriptValue(ext)}\"")) + "}";
        string script = $@"
            choose file of type {extList} with prompt ""Выберите файл""
            set chosenFile to result
            POSIX path of chosenFile
        ";

        var startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = $"-e '{script}'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        try
        {
            using (Process process = Process.Start(startInfo))
            using (System.IO.StreamReader reader = process.StandardOutput)
            {
                // Any failure starting the process or reading its output falls through to the
                // catch and returns an empty string.
                return (await reader.ReadToEndAsync()).Trim();
            }
        }
        catch { return string.Empty; }
    }

    // Убирает символы, способные нарушить строку скрипта osascript
    private static string SanitizeAppleScriptValue(string value)
    {
        // For example, a"b'c\ becomes abc. A null value stays null.
        return value?.Replace("\\", "").Replace("\"", "").Replace("'", "");
    }
}

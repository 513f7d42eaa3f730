// Stand-in for the part of Microsoft.VisualBasic that CareToolsForm calls, for Mono off Windows.
// The recycle bin here is the freedesktop trash: the file goes under files/, its .trashinfo under info/, so it can be restored.
namespace Microsoft.VisualBasic.FileIO;

public enum UIOption { OnlyErrorDialogs }

public enum RecycleOption { SendToRecycleBin }

public static class FileSystem
{
    public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
    {
        var path = Path.GetFullPath(file);
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var trash = Path.Combine(string.IsNullOrEmpty(data) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share") : data, "Trash");
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        var name = Path.GetFileName(path);
        for (var i = 2; File.Exists(Path.Combine(trash, "info", name + ".trashinfo")) || File.Exists(Path.Combine(trash, "files", name)); i++)
            name = Path.GetFileNameWithoutExtension(path) + "." + i + Path.GetExtension(path);
        File.WriteAllText(Path.Combine(trash, "info", name + ".trashinfo"), $"[Trash Info]\nPath={Uri.EscapeUriString(path)}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        File.Move(path, Path.Combine(trash, "files", name));
    }
}

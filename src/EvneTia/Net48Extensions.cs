using System.Diagnostics;

namespace EvneTia;

// Members that newer .NET has and net48 lacks, written with net48's own means.
static class Net48Extensions
{
    extension(Environment)
    {
        // Milliseconds since boot without the 24.9-day wrap of TickCount: the monotonic clock counts from boot.
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
    extension(FolderBrowserDialog dialog)
    {
        // net48's dialog has no InitialDirectory, so it maps to SelectedPath: the dialog opens
        // there, and setting it replaces the current selection.
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
    extension(TextBox box)
    {
        // net48 and Mono have no cue banner: the hint is kept as the box's accessible description.
        public string PlaceholderText { get => box.AccessibleDescription; set => box.AccessibleDescription = value; }
    }
}

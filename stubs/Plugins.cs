// Stand-ins for the native and editor plug-ins the scripts import: SFB's file dialog (a console prompt), NKStudio's drag and drop (raised by the host), B83's Win32 POINT, and the empty namespaces of FMOD, MyBox, ColorPicker and PaintECG.
using System;
using System.Collections.Generic;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    /// <summary>Prints the dialog's title and reads one path from standard input; an empty line or the end of input cancels.</summary>
    public static class StandaloneFileBrowser
    {
        private static string[] Ask(string title)
        {
            Console.WriteLine(title + ":");
            string line = StandIn.Host.ReadInputLine();
            return string.IsNullOrWhiteSpace(line) ? Array.Empty<string>() : new[] { line.Trim() };
        }

        public static string[] OpenFolderPanel(string title, string directory, bool multiselect) => Ask(title);
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect) => Ask(title);
    }
}

namespace NKStudio
{
    public static class UDragAndDrop
    {
        public static event Action<List<string>> OnDragAndDropFilesPath;
        public static bool Initialized { get; private set; }

        public static void Initialize() => Initialized = true;

        /// <summary>Called by the host when files are dropped on the window.</summary>
        internal static void Drop(List<string> paths)
        {
            if (Initialized) OnDragAndDropFilesPath?.Invoke(paths);
        }

        internal static void Reset()
        {
            Initialized = false;
            OnDragAndDropFilesPath = null;
        }
    }
}

namespace B83.Win32
{
    public struct POINT
    {
        public int x, y;
        public POINT(int aX, int aY) { x = aX; y = aY; }
    }
}

namespace FMOD.Studio { }
namespace FMODUnity { }
namespace MyBox { }
namespace ColorPicker { }
namespace PaintECG { }
namespace UnityEngine.Rendering { }
namespace UnityEngine.SceneManagement { }

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>Drops files on the window with the mouse at that point (screen space, bottom-left origin).</summary>
        public static void DropFiles(List<string> paths, UnityEngine.Vector2 mousePosition)
        {
            MousePosition(mousePosition);
            NKStudio.UDragAndDrop.Drop(paths);
        }

        private static System.Collections.Concurrent.BlockingCollection<string> inputLines;

        /// <summary>True once standard input has ended (after StartInputPump).</summary>
        public static bool InputEnded => inputLines != null && inputLines.IsAddingCompleted;

        /// <summary>Reads standard input on a thread of its own, so the player loop goes on while dialogs wait for a line.</summary>
        public static void StartInputPump()
        {
            inputLines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) inputLines.Add(line);
                inputLines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        /// <summary>The next line of standard input; null at its end.</summary>
        public static string ReadInputLine()
        {
            if (inputLines == null) return Console.In.ReadLine();
            return inputLines.TryTake(out string line, System.Threading.Timeout.Infinite) ? line : null;
        }
    }
}
